/*
 * Drives a vehicle through the cooperative space-time planner. DriveTo or GoOnline records a
 * target and enters the GenerateWindow state, whose coroutine asks the map's vehicle pathfinder
 * for a path of timed steps and retries every half game minute while stuck. WindowGenerated_Update
 * then advances through steps as game time passes, ticks the active step, fires the arrival
 * callback once, and returns to GenerateWindow when the window runs out or a repath index is
 * reached. currentCell is shared with the planner as the start of each new search, and Kick and
 * GoOffline release the path's reservations in the shared table.
 */
using System.Collections.Generic;
using UnityEngine;
using MonsterLove.StateMachine;
using System.Collections;
using System;
using CooperativeAstar;

namespace Agent
{
    public class AircraftMovement : MovementManager, IJsonSaveable
    {
        /// <summary>
        /// Compared in DriveTo and GoOnline to decide whether the cached backward search must be
        /// flagged invalid.
        /// </summary>
        [NonSerialized]
        public Vector2 targetPosition;
        [NonSerialized]
        public Path path;
        [NonSerialized]
        public Step currentStep;
        [NonSerialized]
        public Cell3D currentCell;
        /// <summary>
        /// Label of what last triggered planning: DriveTo, GoOnline, window or kicked.
        /// </summary>
        [NonSerialized]
        public string repathReason;
        /// <summary>
        /// Taken from the static counter DMV in Awake, which starts at -1, so the first vehicle
        /// gets -1, the next 0, and so on.
        /// </summary>
        [NonSerialized]
        public int VIN;

        public enum SpriteFacing
        {
            Up,
            Down,
            Right,
            Left
        }

        public float maxSpeed = 3.0f;
        public float steeringSpeed = 2.0f;

        public SpriteFacing spriteFacing = SpriteFacing.Down;

        /// <summary>
        /// Snaps Forward to its dominant axis, with ties going to the vertical one, and maps it to
        /// a compass direction; anything not left, up or right falls through to South. Example:
        /// Forward (0.6, -0.8) has the larger |y|, becomes (0, -1) and yields South; a zero vector
        /// also yields South.
        /// </summary>
        public CellDirection Facing
        {
            get
            {
                Vector2 dir = Forward;

                float absf = Mathf.Abs(dir.x);
                float absi = Mathf.Abs(dir.y);

                if (absf > absi)
                {
                    dir.y = 0.0f;
                }
                else
                {
                    dir.x = 0.0f;
                }
                dir = dir.normalized;

                CellDirection cellDir = CellDirection.None;

                if (dir == Vector2.left)
                {
                    cellDir = CellDirection.West;
                }
                else if (dir == Vector2.up)
                {
                    cellDir = CellDirection.North;
                }
                else if (dir == Vector2.right)
                {
                    cellDir = CellDirection.East;
                }
                else
                {
                    cellDir = CellDirection.South;
                }

                return cellDir;
            }
        }

        /// <summary>
        /// Converts between the sprite's drawn direction and the transform. With a Down-facing
        /// sprite the nose lies along -transform.up, so setting Forward to v sets transform.up to
        /// -v.
        /// </summary>
        public Vector2 Forward
        {
            get
            {
                if (spriteFacing == SpriteFacing.Down)
                {
                    return -transform.up;
                }
                else if (spriteFacing == SpriteFacing.Up)
                {
                    return transform.up;
                }
                else if (spriteFacing == SpriteFacing.Right)
                {
                    return transform.right;
                }
                else
                {
                    return -transform.right;
                }
            }
            set
            {
                if (spriteFacing == SpriteFacing.Down)
                {
                    transform.up = -value;
                }
                else if (spriteFacing == SpriteFacing.Up)
                {
                    transform.up = value;
                }
                else if (spriteFacing == SpriteFacing.Right)
                {
                    transform.right = value;
                }
                else
                {
                    transform.right = -value;
                }
            }
        }

        GameObject IJsonSaveable.gameObject
        {
            get
            {
                return gameObject;
            }
        }

        /// <summary>
        /// Snapshots only Walk or Idle, so any planning state is saved as Idle. The current
        /// waypoint is stored ahead of the queued ones, at index 0.
        /// </summary>
        public object GetData(object obj = null)
        {
            AircraftMovementData data = new AircraftMovementData();
            data.state = fsm.State == NavigationStates.Walk ? fsm.State : NavigationStates.Idle;
            data.waypoints = new List<Vector3>();
            data.waypoints.AddRange(waypoints);
            data.waypoints.Insert(0, waypoint);
            data.speed = speed;
            data.rotation = transform.localRotation.eulerAngles;

            return data;
        }

        /// <summary>
        /// Restores the saved list, including the entry GetData put at index 0, as the waypoint
        /// queue, then re-enters the saved state with a Safe transition.
        /// </summary>
        public void ReturnData(object obj)
        {
            AircraftMovementData data = obj as AircraftMovementData;
            waypoints = data.waypoints;
            speed = data.speed;
            transform.localRotation = Quaternion.Euler(data.rotation);
            fsm.ChangeState(data.state, StateTransition.Safe);
        }

        GameObject txtLabel;
        GameObject lineLabel;
        private static int DMV = -1;
        private bool isAircraft;

        private class AircraftMovementData
        {
            public NavigationStates state;
            public List<Vector3> waypoints;
            public float speed;
            public Vector3 rotation;
        }

        private bool reachedDestination = false;
        private VehiclePathfinder pathfinder;
        public Vehicle vehicle;

        public bool IsOnline = false;
        public int n_repaths_since_going_online = 0;
        public bool isEnteringRunway = false;
        /// <summary>
        /// Debug switch: when set, the sprite is tinted by how close the current step is to the
        /// repath index, and turns black when offline.
        /// </summary>
        private bool COLOR_NEAR_REPATH = false;
        /// <summary>
        /// Callback that lets the caller adjust the search; it is kept so every retry and repath
        /// reuses it.
        /// </summary>
        private Action<Astar3D> configure;
        /// <summary>
        /// Written by Astar3D with the reason its last search ended, and shown by Inspect.
        /// </summary>
        public string exit_reason;

        /// <summary>
        /// Caches the Vehicle, the pathfinder and whether an Aircraft component is present, then
        /// hands out the next VIN.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            vehicle = GetComponent<Vehicle>();
            pathfinder = Game.current.Map().vehiclePathfinder;
            isAircraft = GetComponent<Aircraft>() != null;
            VIN = DMV++;
        }

        public int PathingPriority = 50;

        /// <summary>
        /// Builds the inspector text; the step number and end time are read only when a path
        /// exists.
        /// </summary>
        public override string Inspect(GameObject tab)
        {
            string info = "<b>状态:" + fsm.State + "</b>";
            info += ("\nVIN: " + VIN);
            info += "\n速度:"+speed;
            info += "\n目标:"+targetPosition;
            info += "\n目的地:"+reachedDestination;

            if (path != null)
            {
                info += "\n当前步骤:" + currentStep.number +" t_end=" + currentStep.end.t;
            }

            info += "\n出口:" + exit_reason;

            if (path == null)
                info += "\npath is null..";

            return info;
        }


        public bool DriveTo(Zone zone, Action onArrivalAction = null, Action<Astar3D> configure = null)
        {
            // Pick a random one
            var nearest = Util.NearestDriveablePositions(transform.position, zone);

            // Only the first ten positions returned are kept, and one is picked at random; with
            // none, the drive fails.
            int size = nearest.Count;
            if (size == 0) return false;
            while(size > 10)
            {
                nearest.RemoveAt(--size);
            }

            // Random.Range with ints excludes the upper bound, so the index runs from 0 to size -
            // 1. For example, 14 results are trimmed to 10 and one of the first ten is chosen.
            Vector2 targ = nearest[UnityEngine.Random.Range(0 , size)];
            return DriveTo(targ, onArrivalAction, configure);
        }

        /// <summary>
        /// Always returns true; the actual search happens later in the GenerateWindow coroutine.
        /// Clearing isOnLocation and reachedDestination lets a new arrival fire the callback again.
        /// </summary>
        public bool DriveTo(Vector2 target, Action onArrivalAction = null, Action<Astar3D> configure = null)
        {
            isOnLocation = false;

            this.onArrivalAction = onArrivalAction;
            vehicle.Log("DriveTo started");

            // A new target makes the backward-search component stale, so it is flagged before
            // planning.
            if (target != targetPosition)
            {
                var so = this.GetComponent<ResumableAstar>();
                if (so != null)
                {
                    so.Invalidated = true;
                }
            }

            targetPosition = target;
            this.configure = configure;



            reachedDestination = false;
            repathReason = "DriveTo";

            pathfinder = Game.current.Map().vehiclePathfinder;
            fsm.ChangeState(NavigationStates.GenerateWindow, StateTransition.Overwrite, true);
            return true;
        }

        /// <summary>
        /// Runs as the coroutine for entering GenerateWindow. The previous path's reservations are
        /// handed to the pathfinder so it can drop them when registering the new one, and the new
        /// path is then read back from the path field.
        /// </summary>
        private IEnumerator GenerateWindow_Enter()
        {
            while (true)
            {
                if (path != null)
                {
                    path.cleanup();
                }

                pathfinder.FindPath(vehicle, targetPosition, path == null ? null : path.reservations, configure);

                currentStep = path.steps[0];
                currentStep.end.parent = currentCell; // <<<< set parent so 2 quick intersection between things are known.




                n_repaths_since_going_online++;

                // A path that cannot move or has no steps keeps the loop going: a thought bubble
                // shows and the search retries after half a game minute. Any other result leaves
                // the loop.
                if (path.cantMove || path.steps.Count == 0)
                {
                    vehicle.ShowThoughtBubble("Stuck!");
                }
                else
                {
                    break;
                }

                yield return Util.WaitForGameMinutes(0.5f);
            }

            fsm.ChangeState(NavigationStates.WindowGenerated, StateTransition.Overwrite, true);
        }

        /// <summary>
        /// The local reachedDestination shadows the field, so it only marks whether a step passed
        /// this frame was the destination. OnDestinationArrival checks the field so that it fires
        /// once.
        /// </summary>
        public void WindowGenerated_Update()
        {
            // Loop through time as time progresses

            bool reachedDestination = false;
            bool requireRepath = false;

            float t = GameTimer.FloatTimeStep;
            if (currentStep != null && currentStep.end != null)
            {
                // Consumes every step whose end time has passed, so a long frame can skip several.
                // Example: at t = 12.3 with steps ending at 10, 12 and 14, two are consumed and
                // the step ending at 14 becomes current, with currentCell set to the end of the
                // step ending at 12.
                while (t >= currentStep.end.t)
                {
                    currentStep.cleanup();
                    currentCell = currentStep.end;


                    if (currentStep.Destination)
                    {
                        reachedDestination = true;
                    }
                    // Reaching the planner's repath index requests a new window before the current
                    // one is used up.
                    if (currentStep.number >= path.repath_index)
                    {
                        requireRepath = true;
                    }

                    if (currentStep.next == null)
                    {
                        // Ran out of steps, therefore we repath
                        requireRepath = true;
                        break;
                    }
                    else
                        currentStep = currentStep.next;


                }


                if (COLOR_NEAR_REPATH)
                {
                    // Red within two steps of the repath index, yellow within four, white
                    // otherwise.
                    if (currentStep.number + 2 >= path.repath_index)
                    {
                        GetComponent<SpriteRenderer>().color = Color.red;
                    }
                    else if (currentStep.number + 4 >= path.repath_index)
                    {
                        GetComponent<SpriteRenderer>().color = Color.yellow;
                    }
                    else
                    {

                        GetComponent<SpriteRenderer>().color = Color.white;
                    }
                }
            }

            if (currentStep != null)
            {
                // Ticked after the advance loop, so it always receives the step that is active at
                // time t.
                currentStep.Tick(this, t);
            }


            if (reachedDestination)
            {
                OnDestinationArrival();
            }

            // The path's step resources are cleaned before leaving, and the new search starts from
            // currentCell, the end cell of the last finished step.
            if (currentStep == null || requireRepath)
            {
                path.cleanup();
                repathReason = "window";
                fsm.ChangeState(NavigationStates.GenerateWindow, StateTransition.Overwrite, false);
                return;
            }
        }

        /// <summary>
        /// Stopping coroutines first halts a GenerateWindow retry loop that may be waiting, before
        /// the reservations are released.
        /// </summary>
        public void GoOffline()
        {
            StopAllCoroutines();


            if (path != null)
            {
                ReservationTable.instance.Release(path.reservations);
                path.cleanup();
            }

            if(COLOR_NEAR_REPATH)
            {
                GetComponent<SpriteRenderer>().color = Color.black;
            }
            IsOnline = false;
            onArrivalAction = null;

            fsm.ChangeState(NavigationStates.Idle, StateTransition.Overwrite, false);
        }

        /// <summary>
        /// Leaves IsOnline, the path and its reservations untouched, unlike GoOffline, so a later
        /// Kick can still restart planning.
        /// </summary>
        public void PauseRepaths()
        {
            fsm.ChangeState(NavigationStates.Idle, StateTransition.Overwrite, false);
        }

        /// <summary>
        /// Seeds currentCell, which Astar3D uses as the start of its search, from start_node or
        /// else the node under the vehicle, at the current time step. It then clears velocity and
        /// the repath counter before entering GenerateWindow.
        /// </summary>
        public void GoOnline(Vector2 destination, Node start_node = null, CellDirection fromDir = CellDirection.None, Action onArrivalAction = null, Action<Astar3D> configure = null)
        {

            isOnLocation = false;
            this.onArrivalAction = onArrivalAction; // Not changed by Kick.

            if (COLOR_NEAR_REPATH)
            {
                GetComponent<SpriteRenderer>().color = Color.white;
            }
            velocity = Vector2.zero;

            vehicle.Log("DriveTo started");

            currentCell = new Cell3D(start_node == null ? Game.current.Map().vehiclePathfinder.map.FindNodeAtPosition(transform.position) : start_node, GameTimer.CurrentTimeStep, fromDir);

            n_repaths_since_going_online = 0;

            isOnLocation = false;
            this.onArrivalAction = onArrivalAction; // Not changed by Kick.
            vehicle.Log("DriveTo started");
            if (destination != targetPosition)
            {
                var so = this.GetComponent<ResumableAstar>();
                if (so != null)
                {
                    so.Invalidated = true;
                }
            }

            targetPosition = destination;
            this.configure = configure;

            reachedDestination = false;
            repathReason = "GoOnline";

            pathfinder = Game.current.Map().vehiclePathfinder;
            IsOnline = true;
            fsm.ChangeState(NavigationStates.GenerateWindow, StateTransition.Overwrite, true);
        }

        /// <summary>
        /// Forces an immediate replan from currentCell. The reservations are released and the list
        /// emptied first, so the old window no longer blocks this or other vehicles.
        /// </summary>
        public void Kick()
        {
            if (!IsOnline)
                return;

            // We can't repath if we don't have a position to repath from
            // We can't kick without a GoOnline call? (No start cell)
            if(currentCell == null)
            {
                return;
            }

            repathReason = "kicked";

            if (path != null && path.reservations != null)
            {
                ReservationTable.instance.Release(path.reservations);
                path.reservations.Clear();
            }
            fsm.ChangeState(NavigationStates.GenerateWindow, StateTransition.Overwrite, false);

        }

        /// <summary>
        /// The field guard makes arrival handling run once per DriveTo or GoOnline, since both
        /// reset it. The callback is cleared before it runs, so a callback that starts a new drive
        /// keeps its own new callback.
        /// </summary>
        public void OnDestinationArrival()
        {
            if (reachedDestination == false)
            {
                // Arrived.
                reachedDestination = true;
                isOnLocation = true;

                if (vehicle.debugger)
                    Debug.Log("<b>ARRIVED. t=" + GameTimer.CurrentTimeStep + "</b>");

                if (onArrivalAction != null)
                {
                    Action arrived = onArrivalAction;
                    onArrivalAction = null;
                    arrived();
                }

                if (DisablePathfindingOnArrival())
                {
                    GoOffline();
                }
            }
        }

        // Don't disable pathfinding on arrival of zone if its an aircraft!
        private bool DisablePathfindingOnArrival()
        {
            if (isAircraft)
                return false;
            return false;
        }
    }
}
