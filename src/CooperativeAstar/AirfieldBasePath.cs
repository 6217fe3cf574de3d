/*
 * Moves an aircraft along a timed path and searches a 2D node graph for routes. Each Step covers
 * one link between two timed cells. Its Tick samples a point a little ahead on the path's tween,
 * blends that into the aircraft's velocity and turns its heading toward it. Astar2D runs A* from a
 * start position to one target, or to any of several road nodes. It uses unit move costs plus a
 * penalty for road nodes in use, then follows parent links back to build the cell list.
 * TerminalNode wraps a timed cell so a heap can order it by heuristic cost.
 */
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;

namespace CooperativeAstar {
	/// <summary>
	/// One link in the Path. It will move the owner from the Start to End cell in the path.
	/// </summary>
	public class Step {
		public Path path;
		public Cell3D start;
		public Cell3D end;
		/// <summary>
		/// Index of this step in its path; Tick and SetupVars give step 0 special smoothing and the
		/// repath heuristic.
		/// </summary>
		public int number;
		public Step prev;
		public Step next;
		public bool Destination;
		/// <summary>
		/// Fraction from 0 to 1 of Duration that has elapsed. SetupVars sets it on each tick, and
		/// cleanup forces it to 1.
		/// </summary>
		public float timePercentDone;
		public float remainingTimeSteps;

		public Step(Path path, Cell3D start, Cell3D end) {
			this.path = path;
			this.start = start;
			this.end = end;
		}

		/// <summary>
		/// True when both cells share a node, so the owner waits in place for this step's span and
		/// Tick steers toward its own position.
		/// </summary>
		public bool Pause {
			get {
				return (this.start.node == this.end.node);
			}
		}

		public bool Finished {
			get {
				return false;
			}			
		}
		
		/// <summary>
		/// Ticks spanned by the step, taken from the cells' t values; start.t=10 and end.t=14 give
		/// 4.
		/// </summary>
		public int Duration {
			get {
				return end.t - start.t;
			}
		}

		/// <summary>
		/// How far ahead the steering target is sampled on the tween, as a fraction of the whole
		/// tween path, which PathGetPoint takes from 0 to 1.
		/// </summary>
		public float seek_distance {
			get {
				return 0.05f;
			}
		}

		/// <summary>
		/// Guards the one-time heuristic setup, so nextSeek is fixed on the first tick and not
		/// moved later.
		/// </summary>
		private bool initialized = false;

		private Vector2 nextSeek;
		private Vector3 nextHeading;
		private bool requiresHeuristic = false;

		/// <summary>
		/// Caps elapsed ticks at Duration, then turns them into a fraction. Example: start.t=10,
		/// Duration=4, ts=12 gives 2 ticks, timePercentDone 0.5 and remainingTimeSteps 2; ts=20
		/// caps at 4, giving 1 and 0.
		/// </summary>
		private void SetupVars(Agent.AircraftMovement am, float ts) {
			float scaledTicksSinceStart = Mathf.Min (ts - start.t, Duration);
			float scaled_percent = Mathf.Clamp01 (scaledTicksSinceStart / Duration);

			this.timePercentDone = scaled_percent;
			this.remainingTimeSteps = Duration - scaledTicksSinceStart;
			
			if (!initialized) {
				// Applies only to the first step, after more than one repath since going online
				// and while not entering a runway. It fixes a seek point just past the next step's
				// progress, and Tick blends toward that point.
				if (number == 0 && am.n_repaths_since_going_online > 1 && !am.isEnteringRunway) {
					requiresHeuristic = true;
					float nextPathPercentDone = path.time_percent_complete (this.next);
					float seekPercentDone = Mathf.Clamp01 (nextPathPercentDone + seek_distance);
					nextSeek = path.mytween.PathGetPoint (seekPercentDone);
				}
				initialized = true;
			}
		}
        
		/// <summary>
		/// Tick for the logic of moving from start node to the end node
		/// </summary>
		public void Tick(Agent.AircraftMovement am, float ts) {
			// Progress fields are refreshed before the speed check, so they stay current while
			// GameTimer.Speed is 0 and nothing moves.
			SetupVars (am, ts);

			if (GameTimer.Speed == 0)
				return;

			Vector2 seek;
			Vector3 desired;
			if (this.Pause) {
				seek = am.transform.position;
				desired = Vector3.zero;
			}
			else {
				float percent_done = Mathf.Clamp01 (path.time_percent_complete (this));
				float seek_percent_done = Mathf.Clamp01 (percent_done + seek_distance);

				seek = path.mytween.PathGetPoint (seek_percent_done);
				desired = seek - (Vector2)am.transform.position;
			}

			// If the desired direction lies within 0.5 degrees of straight behind, it is replaced
			// by a unit vector turned 90 degrees left or right at random, so the heading Slerp has
			// a definite side to turn toward.
			float dotAng = Vector2.Angle((Vector2)desired.normalized, am.Forward);
			if (180f - dotAng < 0.5f) {
				float rnd = RandomInstance.rand.NextDouble () < 0.5 ? 90f : -90f;
				desired = Util.RotatePointAroundPivot (desired.normalized, Vector3.zero, new Vector3 (0f, 0f, rnd)).normalized;
			}

			// smoothing is the share of the old velocity kept each tick, so 0.4 keeps 40%. Right
			// after the first path, step 0 uses 0.01, so velocity snaps almost fully to the
			// desired vector.
			float smoothing = 0.4f;
			float rotationfactor = 2f;
			if (number == 0 && am.n_repaths_since_going_online == 1) {
				smoothing = 0.01f;
			}
			// Blends 70% current velocity, 20% toward nextSeek and 10% toward the path target,
			// then rescales to 99% of the current speed. Mixed 0.4/0.6 with the old velocity
			// below, the speed cannot grow.
			if (requiresHeuristic) {
				nextHeading = (Vector3)nextSeek - (Vector3)am.transform.position;
				desired = 0.7f * (Vector3)am.velocity + 0.2f * nextHeading + 0.1f * desired;
				desired = 0.99f * am.velocity.magnitude * desired.normalized;
			}

			am.velocity = smoothing * am.velocity + (1f - smoothing) * (Vector2)desired;
			// Position advances by 0.6 of velocity per unit of GameTimer.tick, and the heading
			// turns toward desired at rotationfactor times tick.
			am.transform.position += 0.6f * GameTimer.tick * (Vector3)am.velocity;
			am.Forward = (Vector2)Vector3.Slerp (am.Forward, desired.normalized, rotationfactor * GameTimer.tick);
		}

		/// <summary>
		/// Marks the step complete and destroys the arrow object, if ShowSeekVector created one.
		/// </summary>
		public void cleanup() {
			this.timePercentDone = 1f;
			this.remainingTimeSteps = 0;
			
			if (arrow != null) {
			    UnityEngine.Object.Destroy(arrow.gameObject);
			}
		}
		
		Arrow arrow = null;
		/// <summary>
		/// Draws an arrow from the aircraft to the seek point; the arrow is created on the first
		/// call and reused after that.
		/// </summary>
		private void ShowSeekVector(Agent.AircraftMovement vm, Vector2 seek) {
		    if (this.arrow == null) {
		        this.arrow = Util.Create3D("Arrow", Vector3.zero).GetComponent<Arrow>();
		    }
		    
		    this.arrow.SortingLayerName = "UI";
		    arrow.SetTheme("phat");
		    this.arrow.Draw(vm.transform.position, seek);
		}
	}

	/// <summary>
	/// A* algorithm.
	/// </summary>
	public class Astar2D {
		public Map map;
		public Cell2D.NeighborType neighborType;
		
		public Node startNode;
		public Node targetNode;
		/// <summary>
		/// Filled by the multi-target overload and emptied by Reset at every exit of the search, so
		/// it only affects the search that directly follows.
		/// </summary>
		private List<Node> TargetNodes = new List<Node>();

		/// <summary>
		/// Point the heuristic measures toward: the single target's position, or the mean position
		/// of all listed targets.
		/// </summary>
		private Vector2 TargetPositionHeuristic;
		
		/// <summary>
		/// Optional vehicle used for neighbour generation and the in-use penalty. Reset clears it,
		/// so it must be set again before each search.
		/// </summary>
		public Agent.Vehicle vehicle;
		
		public Astar2D(Map _map) {
			this.map = _map;
		}

		/// <summary>
		/// Searches toward all given road nodes at once and stops at the first one it reaches. The
		/// first road node's visual centre is still used as the main target, so it must lie on the
		/// graph. With no targets listed, it returns false.
		/// </summary>
		public bool FindPath(Vector2 startPosition, List<RoadNode> targetPositions, out List<Cell2D> path) {
			foreach (RoadNode rn in targetPositions) {
				this.TargetNodes.Add (rn.Node);
			}
			if (this.TargetNodes == null || this.TargetNodes.Count == 0) {
				path = null;
				return false;
			}
			return FindPath(startPosition, targetPositions[0].VisualCenter(), out path);
		}
		// overloading FindPath to take a list of positions and return the path to the nearest position instead of computing it twice
		// each time.
		
		private void Reset() {
		    this.vehicle = null;
		    this.TargetNodes.Clear();
		}

		/// <summary>
		/// Example: targets at (0,0) and (4,2) give a heuristic centre of (2,1).
		/// </summary>
		private void GetGoalCenter() {
			if (this.TargetNodes.Count == 0) {
				this.TargetPositionHeuristic = targetNode.position;
			}
			else {
				this.TargetPositionHeuristic = Vector2.zero;
				foreach(Node n in TargetNodes) {
					this.TargetPositionHeuristic.x += n.position.x;
					this.TargetPositionHeuristic.y += n.position.y;
				}
				this.TargetPositionHeuristic.x = this.TargetPositionHeuristic.x / this.TargetNodes.Count;
				this.TargetPositionHeuristic.y = this.TargetPositionHeuristic.y / this.TargetNodes.Count;
			}
		}
		public bool FindPath(Vector2 startPosition, Vector2 targetPosition, out List<Cell2D> path) {
			path = null;
			startNode = map.FindNodeAtPosition(startPosition, false);
			targetNode = map.FindNodeAtPosition(targetPosition, false);

			if (startNode == null) {
				Debug.LogError("<b>Fatal Error:</b> off graph -- startNode doesn't exist at position=" + startPosition);
				Reset();
				return false;
			}
			if (targetNode == null) {
				Debug.LogError("<b>Fatal Error:</b> off graph -- targetNode doesn't exist at position=" + targetPosition);
				Reset();
				return false;
			}

			// The found nodes take the exact requested coordinates before GetGoalCenter and the
			// distance heuristic read them.
			startNode.position = startPosition;
			targetNode.position = targetPosition;

			GetGoalCenter();


			
			Cell2D lastPositionSnapshot = null;
			
			// Cells are keyed by NCKey, so the two hash sets track membership. openLookup hands
			// back the Cell2D instance already queued, which lets a cheaper route update it in
			// place.
			Heap<Cell2D> openSet = new Heap<Cell2D>(this.map.Size);

			HashSet<NCKey> closedSet = new HashSet<NCKey>();
			HashSet<NCKey> openSetHash = new HashSet<NCKey>();
			Dictionary<NCKey, Cell2D> openLookup = new Dictionary<NCKey, Cell2D>();
			
			openSet.Add(new Cell2D(startNode));
			openSetHash.Add (new NCKey (startNode, 0, false));
			
			while (openSet.Count > 0) {
				lastPositionSnapshot = openSet.RemoveFirst();

				closedSet.Add(lastPositionSnapshot.Key);

				// Stops at the first dequeued cell that is the main target or any listed target.
				if (lastPositionSnapshot.node == targetNode || (TargetNodes.Count > 0 && TargetNodes.Contains(lastPositionSnapshot.node))) {
					break;
				}
				
				foreach(Cell2D found in lastPositionSnapshot.neighbors(map, neighborType, vehicle)) {
					Cell2D neighbor;
					if (!openLookup.TryGetValue(found.Key, out neighbor))
						neighbor = found;
					if (closedSet.Contains(neighbor.Key)) {
						continue;
					}

					// Each move costs 1, and an in-use road node adds 2, for 3 in total. The
					// penalty is skipped for hidden road nodes or a deadlock-breaking vehicle. Two
					// free moves then one busy node give gCost 5.
					float movementCostToNeighbor = lastPositionSnapshot.gCost + 1;
					if (vehicle != null && !vehicle.DeadlockBreaker && !neighbor.node.roadNode.hidden && neighbor.node.roadNode.IsInUse (vehicle)) {
                        movementCostToNeighbor += 2f;
					}

					// A cell is taken when it is not queued yet or when this route is cheaper.
					// hCost is the straight-line distance to TargetPositionHeuristic, and cells
					// already queued are reordered with UpdateItem.
					if (movementCostToNeighbor < neighbor.gCost ||  !openSetHash.Contains(neighbor.Key)) {
						neighbor.parent = lastPositionSnapshot;
						neighbor.gCost = movementCostToNeighbor;
						neighbor.hCost = Vector2.Distance(neighbor.node.position, this.TargetPositionHeuristic);

						if (!openSetHash.Contains(neighbor.Key)) {
							openSet.Add(neighbor);
							openSetHash.Add(neighbor.Key);
							openLookup[neighbor.Key] = neighbor;
						} else {
							openSet.UpdateItem(neighbor);
						}
					}
				}
			}

			// Tested again because the loop also ends when the open set runs out; only a reached
			// target yields a path.
			if (lastPositionSnapshot.node == targetNode || (TargetNodes.Count > 0 && TargetNodes.Contains(lastPositionSnapshot.node))) {
				Rewind(lastPositionSnapshot, out path);
				Reset();
				return true;
			}

			Reset();
			return false;
		}
		
		/// <summary>
		/// Rewind the path of nodes
		/// </summary>
		private bool Rewind(Cell2D current, out List<Cell2D> path) {			
			// Follows parent links back to the start, whose parent is null, then reverses the list
			// so it runs from start to goal.
			var backtrack = new List<Cell2D>();

			do {
				backtrack.Add(current);
				
				var parent = current.parent;
				
				current = parent;
			}
			while (current != null);
			
			backtrack.Reverse();
			
			path = backtrack;
			
			return true;
		}

	}

	/// <summary>
	/// Heap entry for a timed cell. CompareTo negates the hCost comparison, so the cell with the
	/// smaller hCost compares as greater.
	/// </summary>
	public class TerminalNode : IHeapItem<TerminalNode> {

	    public Cell3D cell;
	    int heapIndex;

		
		
		public int HeapIndex {
			get {
				return heapIndex;
			}
			set {
				heapIndex = value;
			}
		}

		public int CompareTo(TerminalNode nodeToCompare) {
			return -cell.hCost.CompareTo(nodeToCompare.cell.hCost);
		}
	}


}
