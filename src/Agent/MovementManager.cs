/*
 * Moves one agent across the game grid, either along a list of world-space waypoints built by grid
 * pathfinding or down a zone's stored flow field. A MonsterLove state machine runs the Idle, Walk
 * and WalkFlowfield handlers on state entry and each frame. MoveTo, InitPath, AddPath and
 * SetWaypoints fill the waypoints or pick a flow field and then switch state; entering Idle marks
 * the agent on location and fires the stored arrival action once. Move and MoveFinal blend a
 * desired direction with neighbour separation into a capped velocity and leave the step in the
 * shared movement field for the caller to apply. CheckIfPathInvalid reports a blocked cell ahead
 * that persists, ResetPath starts a coroutine that retries pathing until it succeeds, and
 * coroutines such as SmartWalk, EfficientWalk and WanderNearby wrap these calls and poll
 * isOnLocation.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using MonsterLove.StateMachine;

namespace Agent
{
    /// <summary>
    /// Keeps its trip state in public fields (target, waypoint, waypoints, isOnLocation) so other
    /// components and coroutines can read progress; isOnLocation is set true only in Idle_Enter.
    /// </summary>
    public class MovementManager : MonoBehaviour
    {
        /// <summary>
        /// When set, OnDrawGizmos draws force lines for agents whose debugger flag is on; being
        /// static, it applies to every instance at once.
        /// </summary>
        public static bool VISUAL_FORCE_DEBUG = false;

        /// <summary>
        /// Static switch that makes InitPath keep a copy of each new path, makes KeepTryingToMove
        /// log its retries, and makes InspectActivate print and draw the last path.
        /// </summary>
        public static bool LOG_PREV_WAYPOINTS = false;
        /// <summary>
        /// The state machine binds handlers by name, so Idle_Enter, Walk_Enter, Walk_Update,
        /// WalkFlowfield_Enter, WalkFlowfield_Update and Chill_Enter run for the matching values;
        /// the code here switches to Idle, Walk, WalkFlowfield and Chill, and to any state passed
        /// to MoveToNearestWalkable.
        /// </summary>
        public enum NavigationStates
        {
            Idle,
            Walk,
            Drive,
            WaitNode,
            GenerateWindow,
            WindowGenerated,
            WalkFlowfield,
            DriveNextNode,
            WaitAndRepath,
            Chill,
        }

        [System.NonSerialized]
        public StateMachine<NavigationStates> fsm;

        private BaseAgent _agent;
        /// <summary>
        /// Looked up on first read and then cached; it stays null if the object has no BaseAgent,
        /// and many movement paths dereference it.
        /// </summary>
        public BaseAgent agent
        {
            get
            {
                if (_agent == null)
                {
                    _agent = this.gameObject.GetComponent<BaseAgent>();
                }
                return _agent;
            }
        }
        [System.NonSerialized]
        public bool smoothPath = true;

        /// <summary>
        /// World units per game tick for direct movement, and a multiplier on the steering top
        /// speed in Move; WanderNearby lowers it to 0.3 while wandering and restores it afterwards.
        /// </summary>
        public float speed = 2f;
        [System.NonSerialized]
        public Transform MyTransform;
        
        [System.NonSerialized]
        public bool useforces = true;
        /// <summary>
        /// Together with a non-Passenger agent, selects the direct MoveTowards branch in
        /// Walk_Update instead of force steering.
        /// </summary>
        [System.NonSerialized]
        public bool hackNoForces;
        [System.NonSerialized]
        public bool diagonalsEnabled;
        public bool canWalkThroughWalls;
        /// <summary>
        /// Passed to the grid pathfinder; any value other than Walkable also skips path smoothing
        /// and forces the direct-movement branch in Walk_Update.
        /// </summary>
        public Cell.Property traversability = Cell.Property.Walkable;

        /// <summary>
        /// Set true only by Idle_Enter; every move request sets it false, and the walking
        /// coroutines poll it to learn that the trip ended.
        /// </summary>
        [System.NonSerialized]
        public bool isOnLocation;
        
        /// <summary>
        /// Distance at which the direct-movement branch of Walk_Update moves on to the next
        /// waypoint; it starts at 0, in which case only an exact landing advances.
        /// </summary>
        [System.NonSerialized]
        public float smoothRadius;
        private Vector3 lastStartPoint;
        
        /// <summary>
        /// Current destination in world coordinates; NULL_TARGET marks a zone trip with no
        /// coordinates, and KeepTryingToMove repaths to this point when no zone is set.
        /// </summary>
        [System.NonSerialized]
        public Vector2 target;
        [System.NonSerialized]
        public Vector3 waypoint;
        /// <summary>
        /// Remaining waypoints in world space; the point being approached is copied into waypoint
        /// and removed from the front of this list.
        /// </summary>
        [System.NonSerialized]
        public List<Vector3> waypoints = new List<Vector3>();
        private List<Vector3> cachedWaypoints = new List<Vector3>(); // cache it for logging after waypoints cleared
        
        private bool lra_enabled = true;
        [System.NonSerialized]
        public Game _game;
        
        /// <summary>
        /// Callback run once on arrival; Idle_Enter and MoveTo(Vector2) clear it before calling it.
        /// </summary>
        protected Action onArrivalAction;

        protected int pathRendererPathIndex;

        /// <summary>
        /// Static tuning values shared by all agents; Start derives the squared forms below from
        /// them.
        /// </summary>
        public static float TUNING_AbsoluteMinimumSeparation = 0.3f;
        public static float TUNING_placeableSeparationRadius = 0.6f;
        public static float TUNING_placeableSeparationMinForce = 0.05f;

        public float TUNING_AbsoluteMinimumSeparationSquared;
        public float TUNING_placeableSeparationRadiusSquared;

        // variables for animations
        [System.NonSerialized]
        public Action onStartMoving;
        [System.NonSerialized]
        public Action onStopMoving;
        private bool isMoving = false;
        /// <summary>
        /// GameTimer.Second at which the pending onStartMoving or onStopMoving callback fires; 0
        /// means nothing is pending.
        /// </summary>
        private int isMovingTriggersAt;
        [System.NonSerialized]
        public int onStartMovingDelay = 10;
        [System.NonSerialized]
        public int onStopMovingDelay = 10;

        // physics
        private Rigidbody2D rb;

        private bool debugForces;

        /// <summary>
        /// Once the waypoint list is empty and the agent is within this distance of the last
        /// waypoint, Walk_Update steers straight at it instead of using forces.
        /// </summary>
        private float lastWaypointRadius = 0.9f;

        [System.NonSerialized]
        public Cell currentCell;
        /// <summary>
        /// Adds a Rigidbody2D when missing, because the walk branches write rb.position.
        /// lastFrameNeighborsRun gets a random start of 0 to 19, so agents created in the same
        /// frame refresh their neighbour lists on different frames.
        /// </summary>
        protected virtual void Awake()
        {
            _game = Game.Instance();
            
            MyTransform = gameObject.transform;
            rb = GetComponent<Rigidbody2D>();
            if(rb == null) rb = gameObject.AddComponent<Rigidbody2D>();

            fsm = StateMachine<NavigationStates>.Initialize(this);
            fsm.ChangeState(NavigationStates.Idle);

            lastFrameNeighborsRun = UnityEngine.Random.Range(0, 20);
        }

       
        /// <summary>
        /// Schedules the matching animation callback instead of calling it, so a brief start or
        /// stop can be replaced before it fires. Example: with onStopMovingDelay 10 and
        /// GameTimer.Second 100, onStopMoving fires at 110 unless SetMoving(true) reschedules
        /// first. With no callback for the new state, the pending time is cleared.
        /// </summary>
        private void SetMoving(bool isMoving)
        {
            this.isMoving = isMoving;
            if (isMoving && onStartMoving != null)
            {
                isMovingTriggersAt = GameTimer.Second + onStartMovingDelay;
            }
            else if (!isMoving && onStopMoving != null)
            {
                isMovingTriggersAt = GameTimer.Second + onStopMovingDelay;
            }
            else
            {
                isMovingTriggersAt = 0;
            }
        }

        protected virtual void Update()
        {
            // Fires the callback chosen by the latest SetMoving once its game-second deadline has
            // passed, then clears the deadline so it runs only once.
            if (isMovingTriggersAt != 0 && GameTimer.Second >= isMovingTriggersAt)
            {
                if (isMoving)
                {
                    onStartMoving();
                }
                else
                {
                    onStopMoving();
                }
                isMovingTriggersAt = 0;
            }
        }

        public void Tick()
        {
        }

        // ======================================
        //      Movement Force Paramers
        // ======================================

        protected virtual void Start()
        {
            // original inspector variables
            neighbourRadiusSquared = neighbourRadius * neighbourRadius;
            // Squared radii let the distance checks compare squared lengths;
            // separationRadiusSquared is passed to Separation in Move.
            separationRadiusSquared = separationRadius * separationRadius;

            TUNING_placeableSeparationRadiusSquared = TUNING_placeableSeparationRadius * TUNING_placeableSeparationRadius;
            TUNING_AbsoluteMinimumSeparationSquared = TUNING_AbsoluteMinimumSeparation * TUNING_AbsoluteMinimumSeparation;


            // Each agent gets its own steering top speed between 0.8 and 1.2, which Move
            // multiplies by speed, the cell buff and game speed, so agents given the same speed
            // still move at slightly different rates.
            maxMoveSpeedOriginal = maxMoveSpeed = UnityEngine.Random.Range(0.8f, 1.2f);
        }

        /// <summary>
        /// Agent position in game grid coordinates, converted from the transform's world position.
        /// </summary>
        public Vector2 Position()
        {
            return _game.WorldToGameCoords(MyTransform.position);
        }

        /// <summary>
        /// Compares the world position with the world point for pos, converted with 0.5 and
        /// positive infinity, by vector equality, so it holds only when the agent sits on that
        /// point.
        /// </summary>
        public bool InSamePosition(Vector2 pos)
        {
            return MyTransform.position == _game.GameToWorldCoords(pos, 0.5f, float.PositiveInfinity);
        }

        [System.NonSerialized]
        public Vector2 individualForce;
        [System.NonSerialized]
        public float separationRadius = 0.45f;
        [System.NonSerialized]
        public float separationRadiusSquared;
        [System.NonSerialized]
        public float neighbourRadius = 3.5f;
        [System.NonSerialized]
        public float seperationFriendlyRadius;
        [System.NonSerialized]
        public float neighbourRadiusSquared;
        [System.NonSerialized]
        public float crowdDensity = 1f;

        [System.NonSerialized]
        public int neighbourCount;

        private int lastFrameNeighborsRun = -1;

        private List<BaseAgent> _neighbors = new List<BaseAgent>(25);
        /// <summary>
        /// Returns the cached neighbour list and refills it from the game's agent tree when more
        /// than 15 frames have passed since the last query. The same list instance is refilled, so
        /// callers see it change. Example: last run at frame 100, a read at frame 115 reuses the
        /// cache, and a read at 116 queries again.
        /// </summary>
        public List<BaseAgent> neighbours
        {
            get
            {
                if (Time.frameCount - lastFrameNeighborsRun > 15)
                {
                    Game.current.agentTree.FindCollisions(
                        agent, 
                        ref _neighbors
                    );
                    lastFrameNeighborsRun = Time.frameCount;
                }
                return _neighbors;
            }
        }



        /// <summary>
        /// Weight on the desired-direction force in Move; sepWeight scales the neighbour separation
        /// force, so separation dominates when both forces are large.
        /// </summary>
        private float flowWeight = 0.75f;
        private float sepWeight = 4.85f;

        private Vector2 desiredFlowValue = Vector2.zero;

        /// <summary>
        /// Force slots summed by CombineForces: slot 0 holds the desired-direction force and slot 1
        /// the separation force.
        /// </summary>
        private Vector2[] combinedForces = new Vector2[4];

        /// <summary>
        /// Steering velocity carried between frames; Move adds force times Time.deltaTime and
        /// MoveFinal caps it.
        /// </summary>
        [System.NonSerialized]
        public Vector2 velocity = Vector2.zero;

        private Vector2 netForceLocal = Vector2.zero;

        private float densityRadius = 3.8f;

        /// <summary>
        /// Progress text for the inspector, set by WanderNearby.
        /// </summary>
        private string wander_status = "none";

        private Vector2 wanderTarget;

        /// <summary>
        /// Current force and speed caps, recomputed from the Original values on every Move call.
        /// </summary>
        private float maxForce = 4f;
        private float maxForceOriginal = 4f;

        private float maxMoveSpeed = 1f;
        private float maxMoveSpeedOriginal = 1f;

        /// <summary>
        /// Static lists of objects that Inspect has marked, shared by every instance, so ClearDebug
        /// can unmark them on the next inspect or on deactivate.
        /// </summary>
        public static List<Passenger> debug_pax = new List<Passenger>();
        public static List<PlaceableObject> debug_placeables = new List<PlaceableObject>();
        public static List<GameTile> debug_walls = new List<GameTile>();

        /// <summary>
        /// Adds a debug-build button that toggles force visualisation for this agent; when
        /// LOG_PREV_WAYPOINTS is set, it also prints the cached path and draws each segment for 10
        /// seconds.
        /// </summary>
        void InspectActivate(GameObject tab)
        {
            if (Debug.isDebugBuild)
            {
                tab.GetComponent<UITab>().AddButton("力量调试",
                    () =>
                    {
                        debugForces = !debugForces;
                    });

                if (LOG_PREV_WAYPOINTS)
                {
                    string str = cachedWaypoints.Join(e => e.ToString(), "\n");
                    Debug.Log("Path:\n" + str);
                    for (int i = 1; i < cachedWaypoints.Count; i++)
                    {
                        Debug.DrawLine(cachedWaypoints[i - 1], cachedWaypoints[i], Color.white, 10);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the inspector text. With debugForces on, it first undoes the previous markings
        /// and then marks current neighbours, nearby placeables and nearby walls so they show
        /// around the agent.
        /// </summary>
        public virtual string Inspect(GameObject tab)
        {
            if (debugForces)
            {
                ClearDebug();
                foreach (var neighbor in neighbours)
                {
                    if (neighbor == null || !neighbor.enabled) continue;
                    // Neighbours closer than 0.3 units get a small red circle; the rest get a
                    // white circle the size of the separation radius.
                    if (Vector3.Distance(agent.transform.position, neighbor.transform.position) < 0.3f)
                    {
                        neighbor.circleColor = Color.red;
                        neighbor.circleRadius = 0.3f;
                    }
                    else
                    {
                        neighbor.circleRadius = this.separationRadius;
                        neighbor.circleColor = Color.white;
                    }
                    neighbor.IsCircled = true;
                    // The cast yields null for non-Passenger agents; ClearDebug skips null
                    // entries.
                    debug_pax.Add(neighbor as Passenger);
                }
                foreach (PlaceableObject placeable in Game.current._flowfield_movement.NearbyPlaceables(this))
                {
                    placeable.isCircled = true;
                    placeable.circleRadius = TUNING_placeableSeparationRadius;
                    debug_placeables.Add(placeable);
                }
                foreach (var tile in Game.current._flowfield_movement.NearbyWalls(this))
                {
                    // Wall tiles are painted red on the property display layer and remembered so
                    // ClearDebug can paint them clear again.
                    Game.current.Map().layers[TilePropertyDisplay.LAYER].TileMesh().SetTexture(GameTile.Create(new Vector2(tile.x, tile.y), Color.red));
                    debug_walls.Add(tile);
                }
            }

            // The movement line shows the length of the last computed step, and the waypoint list
            // is appended after the current waypoint.
            string s = "状态："+ fsm.State + "\n"
                + "目标:" + target + "\nTraversability: " + traversability + "\n已就位:" + isOnLocation + "\n正在抵达:" + (onArrivalAction == null ? "" : "yes") + "\n"
                + "航行:" + movement.magnitude + "\n"
                + "航路点:" + waypoints.Count + " cur=" + (Vector2)waypoint + "\n"
                + "\nWanderStatus: " + wander_status + "\n";
            foreach (Vector3 w in waypoints)
            {
                s += " - " + (Vector2)w + "\n";
            }
            return s;
        }

        /// <summary>
        /// Reverses every marking stored in the static debug lists and then empties them.
        /// </summary>
        private void ClearDebug()
        {
            foreach (var pax in debug_pax)
            {
                if (pax == null) continue;
                pax.IsCircled = false;
            }
            foreach (var placeable in debug_placeables)
            {
                placeable.isCircled = false;
            }
            foreach (var tile in debug_walls)
            {
                Game.current.Map().layers[TilePropertyDisplay.LAYER].TileMesh().SetTexture(GameTile.Create(new Vector2(tile.x, tile.y), Color.clear));
            }
            debug_pax.Clear();
            debug_placeables.Clear();
            debug_walls.Clear();
        }

        /// <summary>
        /// Clears all markings and turns force visualisation off.
        /// </summary>
        public void InspectDeactivate()
        {
            ClearDebug();
            debugForces = false;
        }

        // This should be called first because other things rely on having a route known before they can
        // do anything (i.e. pre-shopping stuff)

        // dest - position to walk to.
        // i.e. StartCoroutine(SmartWalk(new Vector2(10, 10)));
        public IEnumerator SmartWalk(Vector2 position)
        {
            // Retries MoveTo once per game minute until a path is found, then yields each frame
            // until Idle_Enter marks the agent on location.
            while (!MoveTo(position))
            {
                yield return Util.WaitForGameMinutes(1);
            }
            while (!isOnLocation)
            {
                yield return null;
            }
        }



        // =====================================================================
        //
        // Chilling
        //
        // ===================================================================
        public void Chill_Enter()
        {
            
        }
        /// <summary>
        /// Resets all trip state on entering Idle: forgets the flow field and zone, zeroes velocity
        /// and force slots, clears the waypoints, and restores pathInvalidMaxTime to 0.5 after any
        /// doubling by ResetPath.
        /// </summary>
        public void Idle_Enter()
        {
            flowField = null;
            FlowFieldID = -1;
            target_zone = null;
            isOnLocation = true;
            lra_enabled = true;

            velocity = Vector3.zero;
            pathInvalidMaxTime = 0.5f;
            combinedForces[0] = combinedForces[1] = combinedForces[2] = Vector3.zero;
            waypoints.Clear();
            SetMoving(false);
            if (onArrivalAction != null)
            {
                // The callback is cleared before it runs, so a callback that starts a new move can
                // set its own arrival action without that action being wiped afterwards.
                Action oldFunc = onArrivalAction;
                onArrivalAction = null;
                oldFunc();
            }
        }

        /// <summary>
        /// Takes the first waypoint as the current one without removing it; Walk_Update removes it
        /// when the agent comes near. An empty list goes straight back to Idle, which also runs any
        /// arrival action.
        /// </summary>
        public virtual void Walk_Enter()
        {
            isOnLocation = false;
            SetMoving(true);
            if (waypoints.Count == 0)
            {
                fsm.ChangeState(NavigationStates.Idle);
                return;
            }
            waypoint = waypoints[0];
        }

        /// <summary>
        /// Set afresh on every force-steered Walk_Update frame and passed to MoveWithAStar.
        /// </summary>
        private bool goStraightForDestination;
        private bool ignoreOthersForDestination;
        /// <summary>
        /// pathInvalidTime grows while a blocked cell lies ahead and is clamped to
        /// pathInvalidMaxTime, which ResetPath doubles.
        /// </summary>
        float pathInvalidTime = 0;
        float pathInvalidMaxTime = 0.5f;
        private float OnMovementTimeout;
        /// <summary>
        /// Point the agent is heading toward, taken by CheckIfPathInvalid from the current waypoint
        /// or from the flow vector.
        /// </summary>
        private Vector3 nextPosition;
        
        /// <summary>
        /// Advances one frame along the waypoints, does nothing while the game is paused, and picks
        /// one of two ways to move.
        /// </summary>
        public virtual void Walk_Update()
        {
            if (GameTimer.Speed == 0)
            {
                return;
            }
            Vector3 newPosition = MyTransform.position;

            // && binds tighter than ||, so direct movement is used for a Workman, for a
            // non-Passenger with hackNoForces, or for any agent whose traversability is not
            // Walkable.
            if (agent is Workman || (!(agent is Passenger) && hackNoForces || traversability != Cell.Property.Walkable))
            {
                currentCell = _game.Map().GetCell(_game.WorldToGameCoords(MyTransform.position));
                // Step length is speed times the current cell's speed buff times the tick.
                // Example: speed 2, buff 1.5 and tick 0.1 give 0.3 units this frame.
                float distance = speed * (currentCell != null ? currentCell.buffSpeed : 1f) * GameTimer.tick;
                newPosition = Vector3.MoveTowards(MyTransform.position, waypoint, distance);
            }
            else
            {
                goStraightForDestination = false;
                ignoreOthersForDestination = false;

                
                // close to destination.
                if (waypoints.Count < 2)
                {
                    // With at most one waypoint left, neighbours are ignored so the agent is not
                    // pushed away from its goal.
                    ignoreOthersForDestination = true;
                    // last one
                    if (waypoints.Count == 0 && Vector3.Distance(MyTransform.position, this.waypoint) < lastWaypointRadius)
                    {
                        // Inside lastWaypointRadius of the final point, Move steps straight at it
                        // with MoveTowards, which can land exactly on the point and let the Idle
                        // check below pass.
                        goStraightForDestination = true;
                    }
                }

                // Within 0.5 units the next waypoint is popped; on the last one, the trip ends
                // only once the position equals it exactly.
                if (Vector3.Distance(MyTransform.position, this.waypoint) < 0.5f)
                {
                    if (waypoints.Count > 0)
                    {
                        // Assigns the front element to waypoint and then removes it, which pops
                        // the front of the list.
                        waypoints.Remove(this.waypoint = waypoints[0]);
                    }
                    else
                    {
                        if (MyTransform.position == this.waypoint)
                        {
                            fsm.ChangeState(NavigationStates.Idle);
                            return;
                        }
                    }
                }

                // _________ IF NO FORCES ____________

                if (!useforces)
                {
                    ignoreOthersForDestination = true;
                }

                // _________ IF WAITING IN LINE _________
                if (agent is Passenger && (agent as Passenger).isWaitingInLine)
                {
                    ignoreOthersForDestination = true;
                }

                // _________ FINALLY _________
                newPosition = MoveWithAStar(waypoint, goStraightForDestination, ignoreOthersForDestination);
                // Force steering writes the transform directly and returns, skipping the rigidbody
                // update and the arrival check below.
                Vector3 direction = waypoint - this.transform.position;
                agent.OnMovement(direction);
                this.transform.position = newPosition;
                return;
            }
            // pass to physics engine.
            rb.position = newPosition;

            // Arrival in the direct branch is either an exact landing, since MoveTowards never
            // overshoots, or coming within smoothRadius while more waypoints remain.
            bool hasCompletedMovement = newPosition == this.waypoint;
            bool isCloseToWaypoint = (waypoints.Count > 0 && Vector3.Distance(MyTransform.position, waypoint) < smoothRadius);
            // presumably arriving to destination.
            if (hasCompletedMovement || isCloseToWaypoint)
            {
                if (waypoints.Count > 0)
                {
                    waypoints.Remove(this.waypoint = waypoints[0]);
                } else
                {
                    fsm.ChangeState(NavigationStates.Idle);
                }
            }
            else
            {
                Vector3 direction = waypoint - newPosition;
                // OnMovement is reported only while more than 0.1 units remain.
                if (direction.magnitude > 0.1f)
                {
                    agent.OnMovement(direction);
                    OnMovementTimeout = Time.realtimeSinceStartup + 0.25f;
                }
            }

        }

        /// <summary>
        /// Returns true once the cell the agent is heading into has stayed blocked for
        /// pathInvalidMaxTime of game ticks. It returns false at once when the agent is already on
        /// location, can walk through walls, or is already recovering, and true at once when a flow
        /// field gives a zero vector.
        /// </summary>
        public bool CheckIfPathInvalid()
        {
            if (isOnLocation || canWalkThroughWalls || resetPathRoutine != null)
            {
                return false;
            }

            // check if next waypoint is occupied

            // 1. calc flowfield angle
            if (waypoints.Count > 0)
            {
                nextPosition = waypoint;
            }
            else if (flowField != null)
            {
                _game.Map().pathfinderFlow.AgentGetFlowVector(this, ref desiredFlowValue, flowField);
                if (desiredFlowValue == Vector2.zero)
                {
                    return true;
                }
                nextPosition = MyTransform.position + (Vector3)desiredFlowValue;
            }
            else
            {
                return false; // idle
            }
            // padding
            Vector2 offset = (Vector2) (nextPosition - MyTransform.position).normalized * 1.2f;

            int x = (offset.x>0) ? Mathf.FloorToInt(offset.x + 0.5f) : Mathf.CeilToInt(offset.x - 0.5f);
            int y = (offset.y > 0) ? Mathf.FloorToInt(offset.y + 0.5f) : Mathf.CeilToInt(offset.y - 0.5f);

            if (
                currentCell != null &&
                Game.Instance().Map().GetCell(currentCell.x + x, currentCell.y + y) != null &&
                !Game.Instance().Map().GetCell(currentCell.x + x, currentCell.y + y).IsProperty(Cell.Property.Walkable)
            )
            {
                // Blocked time adds up and clear time counts down, so a brief block does not
                // trigger a repath. Example: with a limit of 0.5 and tick 0.1, five blocked ticks
                // in a row return true.
                pathInvalidTime += GameTimer.tick;
            }
            else
            {
                pathInvalidTime -= GameTimer.tick;
            }
            pathInvalidTime = Mathf.Clamp(pathInvalidTime, 0, pathInvalidMaxTime);
            if (pathInvalidTime == pathInvalidMaxTime)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Starts at most one recovery coroutine and doubles the blocked-time limit, so each later
        /// trigger needs longer: 0.5, then 1, then 2, until Idle_Enter resets it.
        /// </summary>
        public void ResetPath()
        {
            pathInvalidTime = 0;
            pathInvalidMaxTime = pathInvalidMaxTime * 2; // paths will get double time to attempt recovery
            if (resetPathRoutine == null)
            {
                resetPathRoutine = StartCoroutine(KeepTryingToMove());
            }
        }

        Coroutine resetPathRoutine;
        /// <summary>
        /// Repeats a repath until one succeeds: to the target zone through MoveTo, or else to
        /// target through InitPath without idling on failure. Each failure shows a thought bubble
        /// and waits 5 to 10 game minutes; if neither a zone nor a target is set, the attempt
        /// counts as failed. Clearing resetPathRoutine at the end lets CheckIfPathInvalid report
        /// again.
        /// </summary>
        IEnumerator KeepTryingToMove()
        {
            flowField = null;
            while (true)
            {
                bool success = false;
                if (target_zone != null)
                {
                    success = MoveTo(target_zone, onArrivalAction);
                    if (LOG_PREV_WAYPOINTS) Debug.Log("Agent " + agent.transform.position + " guid=" + agent.guid() + ": ResetPath to zone ... " + success);
                }
                else if (this.target != NULL_TARGET)
                {
                    success = InitPath(this.target, false);
                    if (!success)
                    {
                        // A failed path sends the agent to Chill, whose entry does nothing, so it
                        // stands still until the next retry.
                        fsm.ChangeState(NavigationStates.Chill);
                    } else
                    {
                        if (waypoints.Count > 0)
                        {
                            waypoint = waypoints[0];
                        }
                    }
                    if (LOG_PREV_WAYPOINTS) Debug.Log("Agent " + agent.transform.position + " guid=" + agent.guid() + ": ResetPath to " + this.target + " ... " + success);
                }
                if (!success)
                {
                    agent.ShowThoughtBubble("卡住了！\n请开门");
                    yield return Util.WaitForGameMinutes(UnityEngine.Random.Range(5f, 10f));
                }
                else
                {
                    break;
                }
            }
            resetPathRoutine = null;
            yield break;
        }

        /// <summary>
        /// Marks that there is no point target; it is compared with target by value.
        /// </summary>
        Vector2 NULL_TARGET = new Vector2(-1, -1);
        /// <summary>
        /// Number of path points at the end and at the start that SmoothOutPath leaves unchanged.
        /// </summary>
        int leaveUnchangedCountEnd = 5;
        int leaveUnchangedCountStart = 4;

        

        /// <summary>
        /// Flow-field trips never fill waypoints; MoveThroughFlowField supplies the movement each
        /// frame.
        /// </summary>
        public void WalkFlowfield_Enter()
        {
            isOnLocation = false;
            SetMoving(true);
        }

        public void WalkFlowfield_Update()
        {
            if (GameTimer.Speed == 0)
            {
                return;
            }
            MoveThroughFlowField();
        }

        /// <summary>
        /// Grid cell under the agent's world position.
        /// </summary>
        public Cell CurrentCell()
        {
            return Game.current.Map().GetCell(_game.WorldToGameCoords(MyTransform.position));
        }

        /// <summary>
        /// Computes the next position without applying it. It steers by the unit direction to
        /// _waypoint, straight and without overshoot when goStraightForDestination is set, and
        /// returns the transform position plus the step left in movement.
        /// </summary>
        public Vector3 MoveWithAStar(Vector3 _waypoint, bool goStraightForDestination, bool ignoreOthersForDestination)
        {
            currentCell = CurrentCell();
            Vector2 idealDirection = (_waypoint - (MyTransform.position)).normalized;
            // straight towards final waypoint, not individual way points.
            if (goStraightForDestination)
            {
                Move(idealDirection, ignoreOthersForDestination, true, true, _waypoint);
            }
            else
            {
                Move(idealDirection, ignoreOthersForDestination, false, false, Vector3.zero);
            }


            Vector3 newPosition = MyTransform.position + movement;
            return newPosition;
        }

        // ===================================================================
        //
        //                      PUBLIC INTERFACE
        //
        // ===================================================================



        // Used for boarding people. Not in Passenger class just because it's more
        // convenient to adjust the state machine here.
        public void StopImmediate()
        {
            // Clears the arrival action first so the Idle entry below does not run it.
            onArrivalAction = null;
            fsm.ChangeState(NavigationStates.Idle);
        }

        /// <summary>
        /// Runs EfficientWalk until the agent is on location, waiting 5 game minutes with a stuck
        /// bubble between failed attempts.
        /// </summary>
        public IEnumerator RepeatedEfficientWalk(Vector2 position, Action onArrival = null)
        {
            do
            {
                yield return EfficientWalk(position, onArrival);
                if (!isOnLocation)
                {
                    agent.ShowThoughtBubble("卡住了！\n请开门");
                    yield return Util.WaitForGameMinutes(5); // at most wait 5 game minutes
                }
            } while (!isOnLocation);

            yield break;
        }

        // Walk as efficiently as possible. Start walking immediately using flowfield,
        // come back to final destination later.
        public IEnumerator EfficientWalk(Vector2 position, Action onArrival = null)
        {
            // Walks by the zone's flow field first, which needs no path search, then finishes with
            // a grid path to the exact point; either step is skipped when its MoveTo fails.
            Zone zone = Zone.FindAt(Game.current.WorldToGameCoords(position));
            if (zone != null && MoveTo(zone))
            {
                while (!isOnLocation)
                {
                    yield return null;
                }
            }
            if (MoveTo(position, onArrival))
            {
                while (!isOnLocation)
                {
                    yield return null;
                }
            }
            yield break;
        }

        /// <summary>
        /// Snaps the target to its cell by converting it to game coordinates and back with the 0.5
        /// offset, then moves there.
        /// </summary>
        public bool MoveToGrid(Vector2 target, Action action = null)
        {
            return MoveTo(Game.current.GameToWorldCoords(Game.current.WorldToGameCoords(target), 0.5f, float.PositiveInfinity), action);
        }

        public bool MoveTo(Vector2 target, Action action = null)
        {
            this.onArrivalAction = action;

            // When the target cell is not walkable and the fractional part of y is 0.700 after
            // rounding to three places, y is rounded to a whole number. Example: y = 5.7 becomes
            // 6.
            if (!Game.current.Map().IsProperty(Cell.Property.Walkable, Game.current.WorldToGameCoords(target))
                && (int)Mathf.Round((target.y % 1) * 1000) == 700
                )
            {
                target.y = Mathf.Round(target.y);
            }

            // When the agent is already at the target, the action runs at once and no path is
            // built.
            if (target == (Vector2)transform.position)
            {
                if (onArrivalAction != null)
                {
                    Action oldFunc = onArrivalAction;
                    onArrivalAction = null;
                    oldFunc();
                }
                return true;
            }
            // Otherwise the result depends on whether the grid pathfinder finds a route.
            return InitPath(target);
        }

        /// <summary>
        /// Sends the agent toward a zone by its flow field instead of a grid path. Returns true and
        /// runs the action at once when the agent is already inside the zone; returns false when
        /// the zone's stored flow field holds 0 at the agent's cell.
        /// </summary>
        public bool MoveTo(Zone z, Action action = null)
        {
            if (Zone.FindAt(Position()) == z && z != null)
            {
                if (action != null)
                {
                    action();
                }
                action = null;
                return true;
            }

            int ID = z.ff.GetID(agent);

            currentCell = Game.current.Map().GetCell(Position());
            if (currentCell != null && currentCell.GetPropertyRaw(Cell.Property.Walkable) == 1f)
            {
                return false;
            }


            if (z.ff.EverBeenGenerated && Game.current.Map().pathfinderFlow.storedFlowFieldsPerZone.ContainsKey(ID))
            {
                FlowField ff = Game.current.Map().pathfinderFlow.storedFlowFieldsPerZone[ID];
                // The stored field is indexed row first, so y comes before x.
                if (ff.Get((int)Position().y, (int)Position().x) == 0)
                {
                    return false;
                }
            }

            target_zone = z;
            FlowFieldID = ID;

            // target gets the zone's first coordinate for display and for KeepTryingToMove, or
            // NULL_TARGET when the zone has no coordinates.
            target = NULL_TARGET;
            if (target_zone.coordinates.Count > 0)
            {
                target = target_zone.coordinates[0];
            }

            this.onArrivalAction = action;
            isOnLocation = false;

            // WalkFlowfield_Update then moves the agent along the field with this FlowFieldID each
            // frame.
            fsm.ChangeState(NavigationStates.WalkFlowfield);
            return true;
        }

        /// <summary>
        /// Queues one waypoint at the nearest walkable cell found by FindNearestWalkable and enters
        /// the given state; returns false when no cell is found or the result equals the current
        /// position.
        /// </summary>
        public bool MoveToNearestWalkable(NavigationStates targetState = NavigationStates.Walk)
        {
            Vector2 nearest;

            if (FindNearestWalkable(Position(), out nearest) && nearest != Position())
            {
                waypoints.Add(nearest);
                isOnLocation = false;
                fsm.ChangeState(targetState);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Searches square rings of growing radius k around the cell for the first walkable one and
        /// returns its world position. Each ring is scanned as left column, right column, top row
        /// and bottom row, each from low to high, so the result is the first hit in that order, not
        /// the closest by distance. If the start is already walkable, nearest stays the given
        /// position.
        /// </summary>
        public bool FindNearestWalkable(Vector2 position, out Vector2 nearest)
        {
            int x = (int) position.x;
            int y = (int) position.y;
            nearest = position;

            if (Game.current.Map().IsProperty(Cell.Property.Walkable, position))
            {
                return true;
            }
            if (!Game.current.Map().IsProperty(Cell.Property.Walkable, position))
            {

                // nearest walkable
                for (int i = Mathf.Max(Game.current.size_x, Game.current.size_y), k = 1; k < i; k++)
                {
                    // Select a grid tile a "Radius" distance from the constituent.
                    // Looking Top to Bottom left to right.

                    bool leftOffMap = x - k < 0;
                    bool rightOffMap = x + k >= Game.current.size_x;
                    bool topOffMap = y + k >= Game.current.size_y;
                    bool bottomOffMap = y - k < 0;

                    int left = Mathf.Max(0, x - k);
                    int bottom = Mathf.Max(0, y - k);
                    int right = Mathf.Min(Game.current.size_x - 1, x + k);
                    int top = Mathf.Min(Game.current.size_y - 1, y + k);

                    // check if each side is available
                    if (!leftOffMap)
                    {
                        // Example: around (10, 10) with k = 1, this checks (9, 9), (9, 10) and (9,
                        // 11) before the right, top and bottom scans.
                        for (int l = 0; l < k * 2 + 1; l++)
                        {
                            if (
                                _game.Map().IsProperty(Cell.Property.Walkable, x - k, y + l - k)
                                )
                            {
                                nearest = Game.current.GameToWorldCoords(new Vector2(x - k, y + l - k));
                                return true;
                            }
                        }
                    }
                    if (!rightOffMap)
                    {
                        for (int l = 0; l < k * 2 + 1; l++)
                        {
                            if (
                                _game.Map().IsProperty(Cell.Property.Walkable, x + k, y + l - k)
                                )
                            {
                                nearest = Game.current.GameToWorldCoords(new Vector2(x + k, y + l - k));
                                return true;
                            }
                        }
                    }
                    if (!topOffMap)
                    {
                        for (int l = 0; l < k * 2 + 1; l++)
                        {
                            if (
                                _game.Map().IsProperty(Cell.Property.Walkable, x + l - k, y + k)
                                )
                            {
                                nearest = Game.current.GameToWorldCoords(new Vector2(x + l - k, y + k));
                                return true;
                            }
                        }
                    }
                    if (!bottomOffMap)
                    {
                        for (int l = 0; l < k * 2 + 1; l++)
                        {
                            if (
                                _game.Map().IsProperty(Cell.Property.Walkable, x + l - k, y - k)
                                )
                            {
                                nearest = Game.current.GameToWorldCoords(new Vector2(x + l - k, y - k));
                                return true;
                            }
                        }
                    }

                } // end for
            } // square

            // No walkable cell was found in any ring up to the larger map side, so nearest keeps
            // the input.
            return false;
        }

        /// <summary>
        /// STEERING AND MOVEMENT
        /// </summary>

        private Vector3 movement = default(Vector3);

        //*************************************
        //Path finding and tracking movement

        public bool InitPath(Vector2 destination, bool doIdleFailure = true)
        {
            List<Vector2> solution = null;

            // isOnLocation is cleared even when no path is found.
            isOnLocation = false;
            Vector2 src = Game.current.WorldToGameCoords(MyTransform.position);

            // ROUND TO 2DECIMAL
            destination.x = Mathf.Round(destination.x * 100F) / 100F;
            // Example: x = 3.14159 becomes 3.14 before conversion to a grid cell.
            destination.y = Mathf.Round(destination.y * 100F) / 100F;

            Vector2 dest = Game.current.WorldToGameCoords(destination);
            // The pathfinder fills solution with grid points for the agent's traversability;
            // canWalkThroughWalls is passed through.
            Game.current.Map().pathfinder.find(ref solution, traversability, src, dest, canWalkThroughWalls, true);

            if (solution.Count == 0)
            {
                if (doIdleFailure)
                {
                    fsm.ChangeState(NavigationStates.Idle);
                }
                return false;
            }

            // Only walkers on Walkable terrain get line-of-sight smoothing.
            if (smoothPath && traversability == Cell.Property.Walkable)
            {
                SmoothOutPath(ref solution);
            }

            waypoints.Clear();
            for (int i = 0; i < solution.Count; i++)
            {
                waypoints.Add(Game.current.GameToWorldCoords(solution[i]));
            }
            // When the destination differs from its own grid conversion, the final waypoint is
            // replaced by the exact destination so the agent ends there and not at the cell's
            // world position.
            if (destination != Game.current.WorldToGameCoords(destination))
            {
                waypoints[waypoints.Count - 1] = destination;
            }
            this.target = destination;
            if (LOG_PREV_WAYPOINTS)
            {
                this.cachedWaypoints.Clear();
                this.cachedWaypoints.AddRange(waypoints);
            }
            // Entering Walk sets waypoint from the list, which is not empty here because solution
            // had points.
            fsm.ChangeState(NavigationStates.Walk);
            return true;
        }

        /// <summary>
        /// Reduces the middle of a grid path to the points where a straight line breaks, keeping
        /// the first leaveUnchangedCountStart and last leaveUnchangedCountEnd points unchanged.
        /// Paths no longer than the two counts combined stay untouched.
        /// </summary>
        private void SmoothOutPath(ref List<Vector2> oldPath)
        {
            // minimum 1
            leaveUnchangedCountStart = Mathf.Max(leaveUnchangedCountStart, 1);
            leaveUnchangedCountEnd = Mathf.Max(leaveUnchangedCountEnd, 1);
            // With Start = 4 and End = 5, a 12-point path keeps indices 0–3 and 7–11. Only indices
            // 3 to 7 (lastIndex = 7) take part in the line-of-sight merging.
            if (oldPath.Count > leaveUnchangedCountStart + leaveUnchangedCountEnd)
            {
                List<Vector2> smoothedPath = new List<Vector2>();
                int len = oldPath.Count;
                // anchor is the last point already emitted and probe is the furthest point
                // still reachable in a straight line from it. anchor ≤ probe always holds,
                // which is why both counts are clamped to at least 1 above.
                int anchor = leaveUnchangedCountStart - 1;
                int probe = anchor;
                int lastIndex = len - leaveUnchangedCountEnd;
                bool stillStraight = false;

                for (int i = 0; i < leaveUnchangedCountStart; i++)
                {
                    smoothedPath.Add(oldPath[i]);
                }
                // probe starts after anchor starting from leaveUnchangedCountStart (If Start = 4, probe starts in our5th place as 4 is preserved)
                // until lastIndex (100 of 105 elements in array with 5 preserved)
                // 96 - 100 will be checked for straight line, and added if not possible.
                while (probe <= lastIndex)
                {
                    // At lastIndex there is no next point to test, so the run ends here and the
                    // current probe point is emitted.
                    if (probe + 1 > lastIndex)
                    {
                        stillStraight = false;
                    }
                    else
                    {
                        // bresenhamLine decides whether the straight line from anchor to the next
                        // point is clear.
                        stillStraight = _game.bresenhamLine.IsPathClear(oldPath[anchor], oldPath[probe + 1]);
                    }
                    
                    if (stillStraight)
                    {
                        // isAxisAligned is true when the two points share an x or a y. The extra
                        // check below therefore runs only for lines that change both x and y.
                        bool isAxisAligned = oldPath[anchor].x == oldPath[probe + 1].x || oldPath[anchor].y == oldPath[probe + 1].y;
                        // diagonal path
                        if (!isAxisAligned)
                        {
                            // go through each
                            int witnesses = 0;
                            // A diagonal shortcut is kept only if none of the next point's four
                            // side neighbours has a raw Walkable value above zero; each check is
                            // guarded so it stays within the map.
                            Vector2 next = Game.current.WorldToGameCoords(oldPath[probe + 1]);
                            
                            if (next.x + 1 < Game.current.size_x && Game.current.Map().GetCell(next+ Vector2.right).GetPropertyRaw(Cell.Property.Walkable) > 0) witnesses++;
                            if (next.x > 0 && Game.current.Map().GetCell(next + Vector2.left).GetPropertyRaw(Cell.Property.Walkable) > 0) witnesses++;
                            if (next.y > 0 && Game.current.Map().GetCell(next + Vector2.down).GetPropertyRaw(Cell.Property.Walkable) > 0) witnesses++;
                            if (next.y + 1 < Game.current.size_y && Game.current.Map().GetCell(next + Vector2.up).GetPropertyRaw(Cell.Property.Walkable) > 0) witnesses++;
                            if(witnesses > 0)
                            {
                                stillStraight = false;
                            }
                        }


                    }
                    if (stillStraight)
                    {
                        probe++;
                    }
                    else if (probe > anchor)
                    {
                        // The blocked point becomes the new anchor. The next pass tests again from
                        // there, so every pass either moves probe forward or moves anchor up
                        // to it, and the loop ends.
                        smoothedPath.Add(oldPath[anchor = probe]);
                        if(probe + 1 > lastIndex)
                        {
                            break;
                        }
                    } else
                    {
                        if (probe + 1 > lastIndex)
                        {
                            break;
                        }
                        smoothedPath.Add(oldPath[anchor = (++probe)]);
                    }
                }
                // The tail starts at index len − End, which is lastIndex. That point can
                // therefore also appear as the last emitted anchor.
                for (int i = oldPath.Count - leaveUnchangedCountEnd; i < len; i++)
                {
                    smoothedPath.Add(oldPath[i]);
                }

                // The caller's list is replaced through ref, not edited in place.
                oldPath = smoothedPath;
            }
        }

        /// <summary>
        /// Adds a path from current path to the one avoiding objects
        /// </summary>
        /// <param name="through"></param>
        /// <returns></returns>
        public bool AddPath(List<Vector2> through)
        {
            // Each grid point is appended after any existing waypoints, and target ends up as the
            // last point.
            for (int i = 0; i < through.Count; i++)
            {
                waypoints.Add(_game.GameToWorldCoords(this.target = through[i]));
            }
            isOnLocation = false;
            fsm.ChangeState(NavigationStates.Walk);
            return true;
        }

        /// <summary>
        /// Appends without changing state, so it affects a walk already in progress or the next
        /// one.
        /// </summary>
        public bool AddWaypoint(Vector3 waypoint)
        {
            waypoints.Add(waypoint);
            return true;
        }

        /// <summary>
        /// Keeps the caller's list itself, so Walk_Update removes points from that list and later
        /// changes by the caller show up here.
        /// </summary>
        public bool SetWaypoints(List<Vector3> waypoints, Action action = null)
        {
            this.waypoints = waypoints;
            isOnLocation = false;
            onArrivalAction = action;

            fsm.ChangeState(NavigationStates.Walk);
            return true;
        }

        /// <summary>
        /// Copies the points into the existing list, converting each Vector2 to a Vector3 with z =
        /// 0.
        /// </summary>
        public bool SetWaypoints(List<Vector2> waypoints, Action action = null)
        {
            this.waypoints.Clear();
            foreach (Vector2 w in waypoints)
            {
                this.waypoints.Add(w);
            }
            isOnLocation = false;
            onArrivalAction = action;

            fsm.ChangeState(NavigationStates.Walk);
            return true;
        }

        /*
         * Forces
         */

        private Zone target_zone;
        /// <summary>
        /// Flow field looked up by FlowFieldID each frame; null when the pathfinder has none stored
        /// under that ID.
        /// </summary>
        private FlowField flowField;


        /// <summary>
        /// ID of the zone's flow field, set by MoveTo; reset to -1 by Idle_Enter.
        /// </summary>
        [System.NonSerialized]
        public int FlowFieldID = -1;

        public Zone GetZone()
        {
            return target_zone;
        }

        /// <summary>
        /// Ends any trip through Idle, so the arrival action runs.
        /// </summary>
        public void Arrived()
        {
            fsm.ChangeState(NavigationStates.Idle);
        }

        /// <summary>
        /// Reads the flow vector at the agent's cell from the zone's stored field, steers along it
        /// with separation, and writes the step to the rigidbody.
        /// </summary>
        public void MoveThroughFlowField()
        {
            FlowFieldPathfinder flowfield = _game.Map().pathfinderFlow;
            if (flowfield.storedFlowFieldsPerZone.ContainsKey(FlowFieldID))
            {
                flowField = flowfield.storedFlowFieldsPerZone[FlowFieldID];
            }
            else
            {
                flowField = null;
            }


            currentCell = _game.Map().GetCell(Position());
            desiredFlowValue = Vector2.zero;
            flowfield.AgentGetFlowVector(this, ref desiredFlowValue, flowField);

            Move(desiredFlowValue, false, false, false, Vector3.zero);

            rb.position = MyTransform.position + movement;
            agent.OnMovement(desiredFlowValue);
        }

        /// <summary>
        /// Turns a desired direction into a step stored in movement, rebuilding the force and speed
        /// caps from game speed on each call. Example: maxForceOriginal 4, speed 2, no cell buff,
        /// maxMoveSpeedOriginal 1 and game speed 2 give maxForce 16 and maxMoveSpeed 4.
        /// </summary>
        private void Move(Vector2 targetMovement, bool ignoreOthers, bool goStraightToTarget, bool doNotOverShoot, Vector3 targetPoint)
        {

            netForceLocal = Vector2.zero;
            individualForce = Vector2.zero;

            maxForce = maxForceOriginal * GameTimer.Speed * GameTimer.Speed;
            maxMoveSpeed = maxMoveSpeedOriginal * (speed * (currentCell == null ? 1f : currentCell.buffSpeed)) * GameTimer.Speed;

            // A zero top speed, such as in a paused game, leaves movement at zero and avoids
            // dividing by it below.
            if (maxMoveSpeed == 0)
            {
                movement = Vector3.zero;
                return;
            }
            // Straight mode ignores velocity and forces and moves up to speed times tick toward
            // the current waypoint; targetPoint is not used.
            if (goStraightToTarget)
            {
                if (MyTransform.position != waypoint)
                {
                    movement = Vector3.MoveTowards(MyTransform.position, this.waypoint, speed * GameTimer.tick) - MyTransform.position;
                }
                return;
            }
            // desiredFlowValue keeps the raw direction so CheckIfMovementLegit can read and change
            // it in MoveFinal.
            desiredFlowValue = targetMovement;
            // Desired velocity minus current velocity, scaled so a full correction equals
            // maxForce. Example: direction (1, 0), maxMoveSpeed 4, velocity (1, 0) and maxForce 16
            // give (3, 0) times 4 = (12, 0), then (9, 0) after flowWeight.
            targetMovement *= maxMoveSpeed;
            targetMovement -= velocity;
            targetMovement *= maxForce / maxMoveSpeed;

            individualForce = flowWeight * targetMovement;

            combinedForces[0] = combinedForces[1] = combinedForces[2] = Vector3.zero;

            // Separation uses the cached neighbour list and is weighted by sepWeight before it is
            // combined.
            if (!ignoreOthers)
            {
                combinedForces[0] = individualForce;
                combinedForces[1] = sepWeight * Game.current._flowfield_movement.Separation(agent, separationRadiusSquared, maxForce, neighbours);
                DEBUG_SeparationForce = combinedForces[1];
                netForceLocal = CombineForces(maxForce, combinedForces);
            }
            else
            {
                combinedForces[0] = individualForce;
                netForceLocal = CombineForces(maxForce, combinedForces);
            }

            DEBUG_MAIN = combinedForces[0];

            // Force is applied over Time.deltaTime, while the caps above already carry the game
            // speed.
            velocity += netForceLocal * Time.deltaTime;

            MoveFinal(targetPoint, doNotOverShoot);
        }

        // DEBUG
        private Vector2 DEBUG_MAIN = Vector2.zero;
        private Vector2 DEBUG_SeparationForce = Vector2.zero;

        /// <summary>
        /// Wanders slowly around the start position until isFinished returns true, a wall is
        /// reached, or the target is reached; speed is restored on every exit path.
        /// </summary>
        public IEnumerator WanderNearby(Func<bool> isFinished, float maxWanderDistance = 5, bool RequireIndoors = true, bool avoidRoads = true, bool requireSameSector = true)
        {
            agent.Log("IN WanderNearby. Done? " + isFinished());
            float original_speed = speed;
            speed = 0.3f;
            Vector2 startPosition = (Vector2)this.transform.position;

            // Stops any current trip, which also drops its arrival action.
            StopImmediate();
            wander_status = "Start";
            Vector2 target;
            bool searchAgain = true;
            while (searchAgain)
            {
                searchAgain = false;
                Vector2 target_grid;
                Cell cell;
                Cell a;
                // The nested loops resample until the cell exists with raw Walkable 0, is indoors
                // if required, is not driveable if roads are avoided, matches the agent's
                // secure-area status, and lies in the agent's sector if required.
                do
                {
                    do
                    {
                        do
                        {
                            do
                            {
                                do
                                {
                                    Vector2 direction = UnityEngine.Random.insideUnitCircle;
                                    direction.Normalize();

                                    // A point 100 units away is pulled back onto the circle of
                                    // radius maxWanderDistance around the start. Example: with
                                    // maxWanderDistance 5, the target ends 5 units from the start.
                                    target = (Vector2)this.transform.position + (direction * 100);
                                    if (Vector2.Distance(target, startPosition) > maxWanderDistance)
                                    {
                                        target = Vector2.MoveTowards(startPosition,target, maxWanderDistance);
                                    }

                                    wander_status = "寻找新网格";
                                    target_grid = Game.current.WorldToGameCoords(target);
                                    wanderTarget = target;
                                    if (isFinished())
                                    {
                                        speed = original_speed;
                                        wander_status = "完成。";
                                        yield break;
                                    }
                                    // Outside any sector the search waits 15 game seconds before
                                    // sampling again; otherwise it waits one frame.
                                    if (Sector.At(target_grid) == null)
                                    {
                                        yield return Util.WaitForGameSeconds(15);
                                    }
                                    else
                                    {
                                        yield return null;
                                    }

                                } while (
                                    (a = Game.current.Map().GetCell(target_grid)) == null ||
                                    (cell = a).GetPropertyRaw(Cell.Property.Walkable) != 0
                                );
                            } while (RequireIndoors && !cell.GetProperty(Cell.Property.Indoors));
                        } while (avoidRoads && cell.GetProperty(Cell.Property.Driveable));
                    } while (cell.secureArea != agent.InSecureArea());
                } while (requireSameSector && (Sector.At(target_grid) == null || Sector.At(Position()) != Sector.At(target_grid)));

                // Steps toward the target each frame until it is within 0.2 units.
                while (Vector2.Distance((Vector2)this.transform.position, target) > 0.2f)
                {
                    // Checks the cell half a unit from the agent toward target_grid and ends the
                    // wander when that cell is not walkable.
                    if (!(Game.current.Map().IsProperty(Cell.Property.Walkable, Game.current.WorldToGameCoords(Vector2.MoveTowards(agent.transform.position, target_grid, 0.5f))) 
                        ))
                    {
                        speed = original_speed;
                        wander_status = "hit wall, done.";
                        yield break;
                    }
                    wander_status = "去那里—" + Vector2.Distance((Vector2)this.transform.position, target);
                    // The step applied below comes from the second Move call, which overwrites
                    // movement.
                    MoveWithAStar(target, false, false);

                    Vector2 dir = (target - (Vector2)MyTransform.position).normalized;
                    desiredFlowValue = Vector2.zero;
                    Move(dir, false, false, true, Vector3.zero);
                    agent.OnMovement(dir);

                    Vector2 dest = Game.current.WorldToGameCoords(this.transform.position + movement);
                    // The step is applied only if it stays on the map and no object occupies the
                    // destination cell; otherwise a new target is searched for.
                    if (dest.x >= 0 && dest.y >= 0 && dest.x <= Game.current.size_x && dest.y <= Game.current.size_y && Game.current.Map().FindObjectAt(dest) == null)
                    {
                        rb.position = this.transform.position + movement;
                    }
                    else
                    {
                        // blocked, pick a new target
                        searchAgain = true;
                        break;
                    }

                    if (isFinished())
                    {
                        speed = original_speed;
                        wander_status = "完成。";
                        yield break;
                    }
                    yield return null;
                }
            }
            // Reached after the search loop ends without an early exit.
            speed = original_speed;
        }

        /// <summary>
        /// Caps velocity at maxMoveSpeed, can stop it from passing targetPoint, and turns it into
        /// this frame's step before the movement rules may change it. Example: velocity (6, 8) has
        /// length 10, so with maxMoveSpeed 4 it becomes (2.4, 3.2).
        /// </summary>
        private void MoveFinal(Vector3 targetPoint, bool doNotOverShoot)
        {
            if (velocity.magnitude > maxMoveSpeed)
            {
                this.velocity = velocity / velocity.magnitude * maxMoveSpeed;
            }

            if (doNotOverShoot)
            {
                Vector3 displacement = targetPoint - MyTransform.position;
                // Compares squared lengths; when the velocity is longer than the remaining
                // distance, velocity becomes the displacement itself.
                if (velocity.sqrMagnitude > displacement.sqrMagnitude)
                {
                    this.velocity = displacement;
                }
            }


            this.movement = new Vector3(velocity.x * Time.deltaTime, velocity.y * Time.deltaTime, 0);
            // CheckIfMovementLegit receives movement and desiredFlowValue by ref and may change
            // both.
            Game.current._flowfield_movement.CheckIfMovementLegit(this, ref movement, ref desiredFlowValue);
        }

        /// <summary>
        /// Draws the steering force in blue, the separation force in red and the velocity in black,
        /// each starting at the agent.
        /// </summary>
        private void OnDrawGizmos()
        {
            if (agent.debugger && VISUAL_FORCE_DEBUG)
            {
                Debug.DrawLine(this.transform.position, this.transform.position + (Vector3)DEBUG_MAIN, Color.blue);
                Debug.DrawLine(this.transform.position, this.transform.position + (Vector3)DEBUG_SeparationForce, Color.red);
                Debug.DrawLine(this.transform.position, this.transform.position + (Vector3)this.velocity, Color.black);
            }
        }

        /// <summary>
        /// Sums every entry of forces and scales the total down to maxForce when it is longer.
        /// Example: a total of length 10 with maxForce 4 gives fraction -6 and scale -0.6, so the
        /// total becomes 0.4 times itself, length 4.
        /// </summary>
        private Vector2 CombineForces(float maxForce, Vector2[] forces)
        {
            Vector2 fin = Vector2.zero;
            for (int i = 0; i < forces.Length; i++)
            {
                fin += forces[i];
            }
            if (fin.magnitude > maxForce)
            {
                float fraction = maxForce - fin.magnitude;
                float size = fin.magnitude;
                float scale = fraction / size;
                fin += (scale * fin);
                return fin;
            }
            else
            {
                return fin;
            }

        }
    }
}
