/*
 * Drives a pooled luggage vehicle through a task loop. While idle, it starts an unfinished initial
 * task or reserves one from the game's shared task list; failing both, it switches to returning
 * home. The return-home coroutine first waits for road access around the car's hangar and snaps an
 * off-road car onto the nearest road node. It then retries the drive until it starts, and calls
 * the hangar vehicle's OnHome on arrival.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace Agent {
    public class LuggageCar : Vehicle {
        private HangarVehicle hv;

        public LuggageCar() : base() { }

        public override void OnPool() {
            base.OnPool();
            // Clears the held task so a car taken back out of the pool starts without its previous
            // job.
            task = null;
        }

        public override void OnSpawn() {
            base.OnSpawn();
            DeadlockBreaker = true; // car will be observed by user. don't let them see deadlock! let car default to reroute
        }

        protected override void Awake() {
            base.Awake();
            initialState = State.None; // no initial state here, driven by tasks
            tasks = Game.current.tasks;
            hv = GetComponent<HangarVehicle>();

            vm.hackNoForces = true;
            vm.neighborType = CooperativeAstar.Cell2D.NeighborType.All;
        }

        public void Idle_Update() {
            // Order matters here. A live initial task is started without calling ReserveJob at
            // all; otherwise ReserveJob fills task through its out parameter.
            if ((hasInitialTask && task != null && !task.isDone) || tasks.ReserveJob(this, out task)) {
                hasInitialTask = false;
                task.Start();
            } else {
                fsm.ChangeState(State.ReturnToHome, true);
            }
        }
            
        public IEnumerator ReturnToHome_Enter() {
            while (hv.m_hangar.AdjacentRoadnodes().Count == 0) {
                yield return Util.WaitForGameMinutes(15);
            }

            // If the car is not on a road node, a linear scan by straight-line distance to each
            // node's visual centre moves it onto the closest one. With no road nodes it stays
            // where it is.
            if (RoadNode.At(Game.current.WorldToGameCoords(transform.position)) == null) {
                RoadNode closest = null;
                float closest_distance = Mathf.Infinity;

                foreach(RoadNode n in Game.current.RoadNodes_All) {
                    float distance = Vector2.Distance(transform.position, n.VisualCenter());
                    if(closest == null || distance < closest_distance) {
                        closest = n;
                        closest_distance = distance;
                    }
                }

                if(closest != null) {
                    transform.position = closest.VisualCenter();
                }
            }

            while(!vm.DriveTo(hv.m_hangar.AdjacentRoadnodes(), () => {
                hv.OnHome();
            }, false)) {
                // don't worry about real speed.. cars will get there eventually 
                ShowThoughtBubble("stuck!");
                yield return Util.WaitForGameMinutes(15);
            }
        }

        public override string Inspect(GameObject tab) {
            return "状态：" + fsm.State.ToString() + "\n" 
                        + "工作:" + (task == null ? string.Empty : task.ToString());
        }
    }
}
