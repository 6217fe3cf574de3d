/*
 * Holds a passenger's needs, plus one separate lifecycle need, and picks the passenger's next
 * action. Add builds each need by reflection with the agent, attaches a personality curve and
 * indexes it by type. ReturnData redoes that wiring after a load. FindBestObject gathers the
 * unsatisfied needs, including those of the lifecycle's current tier. It scores the available
 * smart objects in scope by attenuated utility gain, distance, queue wait and queue size, then
 * min-max scales these into one weighted sum. It takes the top candidate or a weighted random
 * leader. A scope set by SetScope lasts for one search, because the search clears isScoped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Agent;
using UnityEngine;

namespace Needs {
	public class NeedManager : MonoBehaviour, IJsonSaveable {

		private class NeedManagerData {
			public Lifecycle lifecycle;
			public List<Need> needs;
		}

		public Lifecycle lifecycle;

		public List<Need> needs = new List<Need>();
		public Dictionary<Type, Need> needsByType = new Dictionary<Type, Need>();

		public SmartObject bestObject;
		public BaseAgent.State desiredState;

		public enum ActionSelectionMethod {
			WinnerTakesAll,
			WeightedRandom,
			Priority
		};

		/// <summary>
		/// Keys are objects because a candidate is either a SmartObject or a Need that acts without
		/// any object.
		/// </summary>
		private Dictionary<object, float> scores = new Dictionary<object, float>();
		private Dictionary<object, float> h_utility = new Dictionary<object, float>();
		private Dictionary<object, float> h_distance = new Dictionary<object, float>();
		private Dictionary<object, float> h_wait = new Dictionary<object, float>();
		private Dictionary<object, float> h_qcount = new Dictionary<object, float>();
		
		private float minUtility, maxUtility;
		private float minDistance, maxDistance;
		private float minWait, maxWait;
		private float minSize, maxSize;

		private Passenger agent;

		private NeedManager.ActionSelectionMethod selectionMethod;
		/// <summary>
		/// This many top-ranked candidates take part in the weighted random draw.
		/// </summary>
		private int weightedRandomLeaders = 3;

		private bool isScoped = false;
		public List<SmartObject> scope = new List<SmartObject>();

		private static bool DEBUG_STRINGS = false;
		private Dictionary<object, List<string>> debug;

		public object GetData(object obj = null) {
			return new NeedManagerData() {
				lifecycle = lifecycle,
				needs = needs
			};
		}

		/// <summary>
		/// agent must already be set by Awake, because each restored need is given the agent and
		/// its personality curve. The lifecycle is kept out of needsByType, just as Add keeps it
		/// out.
		/// </summary>
		public void ReturnData(object obj) {
			lifecycle = (obj as NeedManagerData).lifecycle;

			if (lifecycle != null) {
				lifecycle.manager = this;
				lifecycle.agent = agent;
				lifecycle.attenuation = agent.personality.GetCurve(lifecycle.GetType());
			}

			needs = (obj as NeedManagerData).needs;

			foreach (Need need in needs) {
				need.manager = this;
				need.agent = agent;
				need.attenuation = agent.personality.GetCurve(need.GetType());
				needsByType[need.GetType()] = need;
			}
		}

		GameObject IJsonSaveable.gameObject { get { return gameObject; } }

		private void OnPool() {
			needs.Clear();
			needsByType.Clear();
		}

		private void Awake() {
			agent = GetComponent<Passenger>();
		}

		private void Update() {
			// lifecycle is used without a null check, so one must be added or restored before the
			// first Update.
			lifecycle.Update();
			needs.ForEach( e => {e.Update ();});
		}
		
		public void AddDefault() {
			this.Add<Boredom>();
			this.Add<Frustration>();

			this.Add<Environment>();

			this.Add<Rest>();
			this.Add<Bladder>();
			this.Add<Cleanliness>();
			this.Add<Hunger>();
		}

		public void Add<T>() where T : Need {
			// Only needsByType is checked, and it never holds the lifecycle. Adding a Lifecycle
			// type again therefore builds a new one and replaces the current one.
			if (Find<T>() == null) { // avoid duplicate
				// The need type must have a constructor that accepts the passenger, or
				// CreateInstance throws.
				T need = (T) Activator.CreateInstance(typeof(T), (object) agent);
				need.attenuation = agent.personality.GetCurve<T>();

				need.manager = this;

				if (need is Lifecycle) {
					lifecycle = need as Lifecycle;
				} else {
					needs.Add(need);
					needsByType[typeof(T)] = need;
				}
			}
		}

		public void Enable<T>() where T : Need {
			Need need = Find(typeof(T));

			if (need != null) {
				need.enabled = true;
			}
		}

		public void Disable<T>() where T : Need {
			Need theNeed = Find(typeof(T));

			if (theNeed != null) {
				theNeed.enabled = false;
			}

			// The lifecycle is marked done for this type even when no matching need is registered.
			lifecycle.SetNeedDone(typeof(T));
		}

		/// <summary>
		/// The lookup matches the exact type, not subclasses. action runs only when a need is
		/// found, and null is returned otherwise.
		/// </summary>
		public T Find<T>(System.Action<T> action = null) where T : Need {
			if (needsByType.ContainsKey(typeof(T))) {
				T need = (T) (object) needsByType[typeof(T)];

				if (need != null && action != null) { action(need); }

				return need;
			}

			return (T) (object) null;
		}

		private Need Find(Type type) {
			if (needsByType.ContainsKey(type)) {
				return needsByType[type];
			}

			return null;
		}

		public void SetScope(SmartObject utilityObject) {
			isScoped = true;
			SetScope(utilityObject.GetType());
		}

		public void SetScope(Type type) {
			isScoped = true;

			SetScope(ObjectCache.instance.FilterSmartObjects(type));
		}

		/// <summary>
		/// A null zone gives an empty scope. Objects qualify only if their exact type is listed and
		/// their GameObject belongs to the zone.
		/// </summary>
		public void SetScope(Zone zone, params Type[] validTypes) {
			isScoped = true;

			List<SmartObject> objs = new List<SmartObject>();

			if (zone != null) {
				var desiredZoneObjects = zone.AllGameObjects();

				foreach (SmartObject candidate in ObjectCache.instance.smartObjects) {
					if (validTypes.Contains(candidate.GetType()) && desiredZoneObjects.Contains(candidate.gameObject)) {
						objs.Add(candidate);
					}
				}
			}

			SetScope(objs);
		}

		public void SetScope(List<SmartObject> smartObjects) {
			isScoped = true;
			scope.Clear();
			scope.AddRange(smartObjects);	
		}

		/// <summary>
		/// Because T is a Type, this resolves to the SetScope(Type) overload and runs one scoped
		/// search.
		/// </summary>
		public SmartObject FindBestObject<T>(T instance) where T : Type {
			SetScope(instance);

			return FindBestObject();
		}

		/// <summary>
		/// Effect types with no entry in satisfied are ignored, so only tracked needs that are
		/// still unsatisfied count.
		/// </summary>
		private bool AtLeastOneNotSatisfied(Dictionary<Type, bool> satisfied, Dictionary<Type, float> effects) {
			foreach (var kvp in effects) {
				if (satisfied.ContainsKey(kvp.Key) && !satisfied[kvp.Key]) { return true; }
			}

			return false;
		}

		public SmartObject FindBestObject() {
			var timeStart = Time.realtimeSinceStartup;

			bestObject = null;
			desiredState = BaseAgent.State.None;

			object bestCandidate;

			var unsatisfiedNeeds = new Dictionary<Type, Need>();
			var satisfied = new Dictionary<Type, bool>();

			foreach (Need need in needs) {
				satisfied[need.GetType()] = need.satisfied;

				if (need.satisfied == false) {
					unsatisfiedNeeds[need.GetType()] = need;
				}
			}

			// Lifecycle tier types map to the lifecycle itself, so their utility uses the
			// lifecycle's curve and score.
			foreach (Type neededActionType in lifecycle.NeedTypesInCurrentTier()) {
				satisfied[neededActionType] = lifecycle.isNeedDone(neededActionType);

				if (satisfied[neededActionType] == false) {
					unsatisfiedNeeds[neededActionType] = lifecycle;
				}
			}

			// Types that no candidate object affects stay in this list and can become object-free
			// actions later.
			var unusedNeeds = unsatisfiedNeeds.Keys.ToList();

			List<object> candidates = new List<object>();

			scores.Clear();
			h_utility.Clear ();
			h_distance.Clear();
			h_wait.Clear();
			h_qcount.Clear();

			minUtility = maxUtility = 0;
			minDistance = maxDistance = 0;
			minWait = maxWait = 0;
			minSize = maxSize = 0;

			// Without a scope, every cached smart object is examined.
			if (!isScoped) {
				scope.Clear();
				scope.AddRange(ObjectCache.instance.smartObjects);	
			}

			if (DEBUG_STRINGS) {
				debug = new Dictionary<object, List<string>>();
			}

			foreach (SmartObject candidateObject in scope) {
				if (DEBUG_STRINGS) {
					debug[candidateObject] = new List<string>();
				}

				var isCandidate = candidateObject.enabled && candidateObject.IsAvailable(agent);

				if (isCandidate) {
					var effects = candidateObject.Effects(agent);

					h_utility[candidateObject] = 0;
					h_distance[candidateObject] = 0;
					h_wait[candidateObject] = 0;
					h_qcount[candidateObject] = 0;

					// Utility is the sum of attenuated drops over the unsatisfied needs the object
					// affects. With an identity curve, a score of 0.8 and a delta of −0.5 add 0.8
					// − 0.3 = 0.5.
					if (AtLeastOneNotSatisfied(satisfied, effects)) {
						foreach (var kvp in effects) {
							if (unsatisfiedNeeds.ContainsKey(kvp.Key)) {
								var need = unsatisfiedNeeds[kvp.Key];
								unusedNeeds.Remove(kvp.Key);

								if (DEBUG_STRINGS) {
									debug[candidateObject].Add(kvp.Key + " cur=" + need.score + " delta=" + kvp.Value + " util=" + AttenuatedNeedDelta(need, kvp.Value));
								}

								var delta = AttenuatedNeedDelta(need, kvp.Value);

								h_utility[candidateObject] += delta;
							}
						}
					}

					// Unscoped objects with zero utility are not candidates. In a scoped search
					// every available object stays one.
					if (h_utility[candidateObject] != 0 || this.isScoped) {
						var shortestQueue = candidateObject.FindShortestQueueForAgent(agent);

						h_distance[candidateObject] = candidateObject.GetDistance(agent, shortestQueue);
						h_wait[candidateObject] = candidateObject.GetQueueWaitTime(agent, shortestQueue);
						h_qcount[candidateObject] = candidateObject.GetQueueSize(agent, shortestQueue);

						candidates.Add(candidateObject);
					}
				}
			}

			// Add needs as possible actions that don't have smart objects to fulfill them
			if (!isScoped) {

				foreach (Type needType in unusedNeeds) {
					// Only GetBags and LeaveAirport become object-free candidates, valued as if
					// their score dropped by 1.
					if (needType != typeof(GetBags) && needType != typeof(LeaveAirport)) { continue; }
					var need = unsatisfiedNeeds[needType];

					h_utility[need] = AttenuatedNeedDelta(need, -1);
					h_distance[need] = 0;
					h_wait[need] = 0;
					h_qcount[need] = 0;

					candidates.Add(need);
				}
			}

			// The scope is cleared here too, so a scoped search that finds nothing does not leak
			// into the next one.
			if (candidates.Count == 0) {
				isScoped = false;
				return null;
			}

			// Find range of the data, which will be normalized using minmaxscale

			minUtility = h_utility.Values.Min();	maxUtility = h_utility.Values.Max();
			minDistance = h_distance.Values.Min();	maxDistance = h_distance.Values.Max();
			minWait = h_wait.Values.Min();			maxWait = h_wait.Values.Max();
			minSize = h_qcount.Values.Min();		maxSize = h_qcount.Values.Max();

			// h_distance has a key for each object given entries, plus each object-free need, so
			// scores cover all of them. Only the candidates list is sorted and chosen from.
			foreach (var kvp in h_distance) {
				if (kvp.Key is SmartObject) {
					SmartObject candidate = (SmartObject) kvp.Key;

					if (candidate.requiresStaff && !candidate.IsStaffed()) {
						// An unstaffed object loses 30% of the utility range, and an object
						// outside a secure area the agent is in loses 50%.
						h_utility[kvp.Key] -= 0.3f * (maxUtility - minUtility);
					}

					if (agent.InSecureArea() && !candidate.InSecureArea()) {
						h_utility[kvp.Key] -= 0.5f * (maxUtility - minUtility);
					}

					if (kvp.Key is GateAgentDesk) {
						h_wait[kvp.Key] = 0;
					}
				}

				var value_scaled = Normalize01(h_utility[kvp.Key], minUtility, maxUtility, false);
				var distance_scaled = Normalize01(h_distance[kvp.Key], minDistance, maxDistance, true);
				var wait_scaled = Normalize01(h_wait[kvp.Key], minWait, maxWait, true);
				var queuesize_scaled = Normalize01(h_qcount[kvp.Key], minSize, maxSize, true);
		
				// Distance, wait and queue size are flipped so that lower is better. The weights
				// add up to 1.1, so the best possible candidate scores 1.1.
				scores[kvp.Key] = 0.6f * value_scaled + 0.1f * distance_scaled + 0.1f * wait_scaled + 0.3f * queuesize_scaled;
			}

			// Sorts by descending combined score, so candidates[0] is the top-ranked one.
			candidates.Sort( (object x, object y) => { return scores[y].CompareTo(scores[x]); } );

			// Weighted random smooths out satisfaction metric at the expense of slower individual satisfaction

			if (selectionMethod == ActionSelectionMethod.WinnerTakesAll) {
				bestCandidate = candidates[0];
			} else {
				// The leaders are taken in combined-score order, but the draw between them is
				// weighted by raw utility from h_utility.
				bestCandidate = WeightedRandomActionSelection(candidates, h_utility);
			}

			if (agent.debugger) {
				Debug.Log(DebuggingStatement(candidates, bestCandidate, Time.realtimeSinceStartup - timeStart));	
			}

			// Cleared after the debug log, so the log's "*" still shows that a scoped search ran.
			isScoped = false;

			// An object-free winner returns null and reports its action through desiredState
			// instead.
			if (bestCandidate is Need) {
				desiredState = ((Need) bestCandidate).DesiredState();
				return null;
			} else {
				return bestObject = (SmartObject) bestCandidate;
			}
		}

		/// <summary>
		/// Gives the curve value now minus the value after the delta, which is positive when the
		/// change lowers the attenuated need.
		/// </summary>
		private float AttenuatedNeedDelta(Need need, float futureDelta = 0) {
			var a = need.Attenuate(need.score);
			var b = need.Attenuate(need.score + futureDelta);

			return a - b;
		}

		/// <summary>
		/// Leader utilities 2, 1 and 1 become weights 0.5, 0.25 and 0.25.
		/// </summary>
		private object WeightedRandomActionSelection(List<object> objects, Dictionary<object, float> scores) {
			float divisor = 0; int count = objects.Count;

			Dictionary<object, float> adjustedScores = new Dictionary<object, float>();

			for (var i = 0; i < Mathf.Min(weightedRandomLeaders, count); i++) {
				divisor += scores[objects[i]];
			}

			for (var i = 0; i < Mathf.Min(weightedRandomLeaders, count); i++) {
				adjustedScores.Add(objects[i], scores[objects[i]] / divisor);
			}

			return adjustedScores.RandomElementByWeight(e => e.Value).Key;
		}

		private float Normalize01(float value, float minValue, float maxValue, bool lowerIsBetter = false) {
			// A zero range, such as a single candidate, scores 1 for everyone.
			if (maxValue - minValue == 0) { return 1; }

    		// For example, 2 in the range 0..8 gives 0.25, or 0.75 when lower is better.
    		var normalized = (value - minValue) / (maxValue - minValue);
    	
    		return Mathf.Clamp01(lowerIsBetter ? 1 - normalized : normalized);
		}

		private string DebuggingStatement(List<object> objects, object selectedObject, float t) {
			if (!DEBUG_STRINGS) { return string.Empty; }

			string list = string.Empty;

			int i = 0;

			foreach (object candidate in objects) {
				if (candidate is SmartObject) {
					// i counts smart-object candidates only. Object-free needs are left out of the
					// list.
					i++;
					SmartObject smartObject = (SmartObject) candidate;

					list += smartObject.name + "#" + smartObject.guid() + " (" + (smartObject.InSecureArea() ? "<b>sec</b>" : "non" ) + ")  weighted=" + scores[candidate] + " util=" + h_utility[candidate] + " dist=" + Vector3.Distance(agent.transform.position, smartObject.transform.position) + " wait=" + h_wait[candidate] + " size=" + h_qcount[candidate] + "\n";

					if (debug.ContainsKey(smartObject)) {
						foreach (var statement in debug[smartObject]) {
							list += "\t" + statement + "\n";
						}
					}
				}
			}

			bool agent_sec = false;

			if (agent.InSecureArea()) { agent_sec = true; }

			return "<b>" + i + "/" + scope.Count + (isScoped ? "*" : string.Empty) + " searched: " + selectedObject.ToString() + "</b>" + " in " + (t * 1000) + "ms\n" + "agent.secured=" + agent_sec + "\nagent.state=" + agent.fsm.State.ToString() + "\n"
				+ " - h_score: " + minUtility + " to " + maxUtility + "\n"
				+ " - h_distance: " + minDistance + " to " + maxDistance + "\n"
				+ " - h_wait: " + minWait + " to " + maxWait + "\n"
				+ " - h_size: " + minSize + " to " + maxSize + "\n" + list;
		}

		/// <summary>
		/// The lifecycle is listed with the other needs.
		/// </summary>
		public string Inspect(GameObject tab) {
			string value = string.Empty;

			var needsList = new List<Need>(needs.ToArray());
			needsList.Add(lifecycle);

			needsList.Sort( (Need x, Need y) => {
				// Unsatisfied needs are weighted ten times, so they sort first. For example, an
				// unsatisfied 0.1 becomes 1.0 and ranks above a satisfied 0.9.
				float scoreY = ((y.satisfied == true ? 1 : 10) * y.Attenuate(y.score));
				float scoreX = ((x.satisfied == true ? 1 : 10) * x.Attenuate(x.score));
			 	return scoreY.CompareTo(scoreX);
			});

			foreach (Need need in needsList) {
				string str = string.Empty;

				// Satisfied needs are shown in grey, and in italics as well when disabled.
				if (need.satisfied) {
					if (need.enabled) {
                        str = "<color=grey>" + need.ToString() + ": " + need.AttenuatedScore.ToString("0.000") + "</color>\n";
                    } else {
                        str = "<color=grey><i>" + need.ToString() + ": " + need.AttenuatedScore.ToString("0.000") + "</i></color>\n";
                    }
				} else {
					str = need.ToString() + ": " + need.AttenuatedScore.ToString("0.000") + "\n";
				}

				value += str;
			}

			return value;
		}
	}
}
