/*
 * Runs a janitor as a coroutine state machine. Idle reserves a job from the game's task manager
 * and starts it. Each work state (cleaning a floor, emptying a bin, hauling a bag) walks to its
 * target, acts, clears the matching source field and advances the task with MoveNext. With no job
 * available, the janitor walks home once to a garbage zone and then polls every five game minutes.
 * GetData and ReturnData copy the source fields and the current task into and out of a
 * JanitorAgentData snapshot.
 */
using UnityEngine;
using AI;
using System.Collections;
using System.Collections.Generic;
using System;
using System.Linq;

namespace Agent {
	public class Janitor : BaseAgent {
        /// <summary>
        /// Snapshot type for saving and restoring; it extends the base snapshot with the janitor's
        /// three targets and his current task.
        /// </summary>
        protected class JanitorAgentData : BaseAgent.BaseAgentData {
            public TrashContainer sourceContainer;
            public TrashBag sourceBag;
            public DirtyFloor sourceFloor;
            public Task task;
        }
        public override object GetData(object obj = null)
        {
            JanitorAgentData data;
            // A passed-in snapshot is reused, so a derived agent can hand over its own subtype;
            // obj must be null or a JanitorAgentData, since any other type makes the as-cast yield
            // null.
            if (obj == null)
            {
                data = new JanitorAgentData();
            }
            else
            {
                data = obj as JanitorAgentData;
            }

            // base.GetData fills the inherited fields first; the janitor's own fields are written
            // on top of the same object.
            data = base.GetData(data) as JanitorAgentData;
            data.sourceContainer = this.sourceContainer;
            data.sourceBag = this.sourceBag;
            data.sourceFloor = this.sourceFloor;
            data.task = this.task;

            return data;
        }

        public override void ReturnData(object obj)
        {
            // Base fields are restored before the janitor's own; obj must be a JanitorAgentData.
            base.ReturnData(obj);

            var data = obj as JanitorAgentData;
            sourceContainer = data.sourceContainer;
            sourceBag = data.sourceBag;
            sourceFloor = data.sourceFloor;
            task = data.task;
        }

        /// <summary>
        /// Garbage zone used to drop hauled bags; it is picked as the closest garbage zone the
        /// first time a bag is hauled and then kept.
        /// </summary>
        public Zone zone;
		
		public TrashContainer sourceContainer;
        public TrashBag sourceBag;
        public DirtyFloor sourceFloor;

		/// <summary>
		/// Set when entering ReturnToHome and cleared when a job is reserved, so an idle janitor
		/// walks home only once instead of on every Idle pass.
		/// </summary>
		public bool hasReturnedHome;

        private Task task;

        public override void OnSpawn()
        {
            base.OnSpawn();
        }

        private GameObject mop_bucket;
        protected override void Awake()
        {
            base.Awake();
            this.mm.hackNoForces = true;
            this.mm.canWalkThroughWalls = true;

            // Spawn all necessary items for holding a mop bucket
            mop_bucket = CreateSprite("JanitorMopBucket");
            mop_bucket.SetActive(false);
            mop_bucket.transform.SetParent(this.gameObject.transform);
            // The bucket is parented to the janitor so it follows him, offset left and slightly
            // down, and stays hidden until a water spill is cleaned.
            mop_bucket.transform.localPosition = new Vector3(-0.5f, -0.3f, 0);
        }
		
		/// <summary>
		/// Every 15 game minutes it fetches an active trash bag from the pool and places it at (8,
		/// 35), with no end condition.
		/// </summary>
		IEnumerator SpawnTrashIndefinitely()
		{
			while (true) {
                TrashBag bag = ObjectPool.current.Fetch<TrashBag>("无可放置位/垃圾袋", true, delegate (TrashBag o) {
                    o.transform.position = new Vector3(8f, 35);
                });
				yield return Util.WaitForGameMinutes (15);
			}
		}
		
		GameObject CreateSprite(string name) {
			GameObject obj = new GameObject();
			SpriteRenderer r = obj.AddComponent<SpriteRenderer> ();
			
			obj.name = name;
			r.sprite = SpriteManager.Get (name);
			r.enabled = true;
			r.sortingLayerName = "Entities";
			
			return obj;
		}
		
		/// <summary>
		/// Loops until one of three exits: a fired janitor leaves the airport, a reserved job is
		/// started, or he goes home once; after returning home he waits five game minutes between
		/// tries.
		/// </summary>
		public IEnumerator Idle_Enter() {
			while (true) {
				task = null;
                if (isFired)
                {
                    fsm.ChangeState(State.LeaveAirport);
                    yield break;
                }
                else if (Game.current.tasks.ReserveJob(this, out task))
                {
                    hasReturnedHome = false;
                    task.Start();
                    break;
                }
                else if (!hasReturnedHome)
                {
                    fsm.ChangeState(State.ReturnToHome);
					break;
				} else {
					yield return Util.WaitForGameMinutes(5);
				}
			}
		}

		/// <summary>
		/// Walks to the floor, spends three game minutes cleaning, returns the floor to the pool,
		/// then either branches to bag removal or advances the task.
		/// </summary>
		public IEnumerator CleanFloors_Enter()
        {
            mm.MoveTo(sourceFloor.transform.position);
            while (!mm.isOnLocation)
                yield return null;

            // Read before disposal because sourceFloor is set to null afterwards.
            bool isWaterSpill = sourceFloor.isWaterSpill;

            // Model grabbing tool if water spill.
            if (isWaterSpill)
            {
                mop_bucket.SetActive(true);
            }

            yield return Util.WaitForGameMinutes(3);

            // Drop tool if water spill.
            if (isWaterSpill)
            {
                mop_bucket.SetActive(false);
            }
            
            ObjectPool.current.Dispose(sourceFloor.gameObject);
            sourceFloor = null;

            // It's possible that a garbage bag will be left behind, 1/4 of the time.
            if (!isWaterSpill && RandomInstance.rand.NextDouble() < 0.25)
            {
                sourceBag = ObjectPool.current.Fetch<TrashBag>("无可放置位/垃圾袋", false);
                sourceBag.transform.position = transform.position;
                sourceBag.busy = true;
                fsm.ChangeState(State.RemoveTrashBag);
                yield break;
            }
            else
            {
                task.MoveNext();
            }
        }
		
		/// <summary>
		/// Walks to the container, waits one game minute, empties its count and creates a bag;
		/// GrabObject followed at once by DropObject leaves that bag where the janitor stands.
		/// </summary>
		public IEnumerator EmptyGarbageBin_Enter() {
			mm.MoveTo (sourceContainer.transform.position);
			while (!mm.isOnLocation) {
				yield return null;
			}
			
			yield return Util.WaitForGameMinutes (1);

			sourceContainer.Empty();
            Prefab bag = ObjectPool.current.Fetch<Prefab>("无可放置位/垃圾袋", true);
            GrabObject(bag, true);
            DropObject(bag, true);
            sourceContainer = null;

            task.MoveNext();
		}

		/// <summary>
		/// Carries sourceBag to the garbage zone; if no garbage zone exists the task fails before
		/// any walking starts.
		/// </summary>
		public IEnumerator RemoveTrashBag_Enter() {
            if (zone == null) {
                zone = Zone.GetClosestZone(transform.position, Zone.ZoneType.Garbage);
            }
            if (zone == null) {
                task.Fail();
                yield break;
            }

            mm.MoveTo (sourceBag.transform.position);
            while (!mm.isOnLocation) {
                yield return null;
            }

            GrabObject(sourceBag.GetComponent<Prefab>(), true);

			mm.MoveTo (zone);
			while (!mm.isOnLocation) {
				yield return null;
			}

			// isParked is checked right after this drop to see whether the bag landed in the
			// zone's storage.
			yield return DropNearby (sourceBag, zone, float.PositiveInfinity);

			// When the zone could not take it, the bag is dropped anywhere nearby, released from
			// busy and re-queued at low priority for a later pickup.
			if (!sourceBag.isParked) {
				yield return DropNearby (sourceBag, null, float.PositiveInfinity);

				sourceBag.busy = false;
				sourceBag.SetAbandoned (TaskManager.LOW_PRIORITY);
			}

			sourceBag = null;
            task.MoveNext();
		}

		// This state is activated when the janitor has nothing to do.
		// He walks to a random cell of the first garbage zone.
		public IEnumerator ReturnToHome_Enter() {
			// Set first so Idle will not route back here, even when this state exits early.
			hasReturnedHome = true;

            // Steps onto a walkable cell first, since the janitor may be standing inside a wall he
            // walked through.
            mm.MoveToNearestWalkable(MovementManager.NavigationStates.Walk);
            while (!mm.isOnLocation)
                yield return null;

            List<Zone> zones = Zone.FindByType(Zone.ZoneType.Garbage);
			// With no garbage zone there is no home; returning to Idle with hasReturnedHome set
			// makes Idle poll every five minutes.
			if (zones.Count == 0) {
                ChangeState(State.Idle);
                yield break;
			}

			// Picks a random cell of the first garbage zone; the int overload of Random.Range
			// excludes its maximum, so with 6 cells the index is 0 to 5.
			Vector2 position = zones [0].coordinates [UnityEngine.Random.Range (0, zones [0].coordinates.Count)];
			// Idle is re-entered through the callback when the walk completes, or at once if
			// MoveTo returns false.
			if (!mm.MoveTo (position, delegate {
                ChangeState(State.Idle);
            })) {
                ChangeState(State.Idle);
            }

            yield break;
        }
	}
}
