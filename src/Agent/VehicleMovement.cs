/*
 * Drives a vehicle cell by cell along a path from a shared cooperative A* pathfinder, and reserves
 * road nodes ahead so that vehicles do not enter the same cells. The DriveTo overloads build
 * graph_path and switch the state machine to DriveNextNode. DriveNextNode_Update then reserves the
 * nodes for the current step, moves and turns toward the cell, and on arrival pushes that cell
 * into the fixed-size RoadNodesReserved window through CycleIt. When a reservation fails,
 * WaitAndRepath_Update waits, retries or searches for a new path. Reservations are marked through
 * RoadNode.occupied_by and tracked in NodesWeHave; OnDisable releases them, and GetData and
 * ReturnData save and restore the reserved window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using DG.Tweening;
using CooperativeAstar;

namespace Agent
{
    /// <summary>
    /// Movement component that owns this vehicle's road-node reservations and implements
    /// IJsonSaveable so the reserved window survives a save.
    /// </summary>
    public class VehicleMovement : MovementManager, IJsonSaveable
    {
        /// <summary>
        /// Tells Forward which transform axis the sprite's nose points along.
        /// </summary>
        public enum SpriteFacing { Up, Down, Right, Left }
        public SpriteFacing spriteFacing = SpriteFacing.Down;
        [NonSerialized]
        public Vector2 targetPosition;

        /// <summary>
        /// Initialize() -stuff
        /// </summary>
        [NonSerialized]
        public Path path;
        VehiclePathfinder pathfinder;
        Vehicle vehicle;
        

        /// <summary>
        /// Drive To Next Node
        /// </summary>
        [NonSerialized]
        public Step currentStep;
        private RoadNode my_current_node;
        private int path_index;
        private List<Vector2> our_path;

        /// <summary>
        /// Drive Stuck
        /// </summary>
        [NonSerialized]
        public string repathReason;
        /// <summary>
        /// Seconds of game time spent in WaitAndRepath; it is reset whenever the vehicle starts
        /// waiting or leaves that state.
        /// </summary>
        private float GameTimeStuck;
        /// <summary>
        /// Current speed, changed in steps of 0.1 per update and clamped to the range 0 to
        /// MyVehicleSpeedMax.
        /// </summary>
        protected float MyVehicleSpeed;
        public float MyVehicleSpeedMax = 5f;
        /// <summary>
        /// Count of failed repath attempts, which sets the next wait time; every new path resets it
        /// to zero.
        /// </summary>
        private int total_repaths;


        /// <summary>
        /// Sliding window of NodesWeRequire cells the vehicle has reached. Index 0 is the newest
        /// cell; older cells shift toward the end and drop off.
        /// </summary>
        private RoadNode[] RoadNodesReserved;
        [NonSerialized]
        public List<RoadNode> NodesWeHave = new List<RoadNode>();
        /// <summary>
        /// Size of the reserved window. It is read when the array is allocated, so changing it
        /// later only affects the next allocation.
        /// </summary>
        public int NodesWeRequire = 4;
        private List<RoadNode> DebugNodes = new List<RoadNode>();
        
        /// <summary>
        ///  The vehicle pathfinding system is very modular "A2DConfigurable" can take any neighbortype
        /// </summary>
        public CooperativeAstar.Cell2D.NeighborType neighborType;
        SFLight tail_light;
        /// <summary>
        /// Starts at 5 seconds; after a failed repath it becomes min(1.5 × total_repaths, 4).
        /// </summary>
        private float stuck_time_before_repath_attempt = 5f;

        /// <summary>
        /// for Inspection Purposes... a random color might help you identify a vehicle if you need to
        /// </summary>
        [NonSerialized]
        public Color debug_color;


        /// <summary>
        /// The path currently being followed; it is null when the pathfinder reports success with
        /// the start already at the goal.
        /// </summary>
        private List<CooperativeAstar.Cell2D> graph_path;
        /// <summary>
        /// Set only when driving to a list of nodes, so TryRepath can search for the same set again
        /// instead of only the last cell.
        /// </summary>
        private List<RoadNode> _targets;

        /// <summary>
        /// The other candidate cells of a zone; a vehicle that is waiting while its newest reserved
        /// cell is one of these counts as arrived.
        /// </summary>
        private List<RoadNode> alternativeDestinations = new List<RoadNode>();

        ///// <summary>
        /////  VIN idetnifiying each vehicle for debug purposes
        ///// </summary>
        [NonSerialized]
        public int VIN;

        /// <summary>
        /// Shared counter; because of the post-increment in Awake, the first vehicle gets VIN -1,
        /// the next 0, and so on.
        /// </summary>
        private static int DMV = -1;  // Department of Motor Vehicles >_>!!!!!!!

        /// <summary>
        /// Maps the logical driving direction onto the transform axis chosen by spriteFacing; the
        /// setter applies the inverse mapping, so assigning a direction rotates the sprite to face
        /// it.
        /// </summary>
        public Vector2 Forward
        {
            get
            {
                if (spriteFacing == SpriteFacing.Down)
                {
                    return -transform.up;
                }
                if (spriteFacing == SpriteFacing.Up)
                {
                    return transform.up;
                }
                if (spriteFacing == SpriteFacing.Right)
                {
                    return transform.right;
                }
                return -transform.right;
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

        /// <summary>
        /// Caches the Vehicle and the map's shared pathfinder, so Game.current must already have a
        /// map when this runs.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
           
            this.vehicle = GetComponent<Vehicle>();
            pathfinder = Game.current.Map().vehiclePathfinder;

            // Random colour that makes one vehicle easy to pick out in debug views.
            debug_color = new Color(UnityEngine.Random.Range(0f, 1f), UnityEngine.Random.Range(0f, 1f), UnityEngine.Random.Range(0f, 1f));
            VIN = VehicleMovement.DMV++;
            SFLight[] lights = GetComponentsInChildren<SFLight>();
            // Takes the tail light from the child lights whose name contains "Tail"; if several
            // match, the last one wins.
            foreach (SFLight ll in lights)
            {
                if (ll.gameObject.name.Contains("Tail"))
                {
                    tail_light = ll;
                }
            }
        }

        /// <summary>
        /// These are the darn brakelight sprites.. should be abstracted out the the vehicle class
        /// </summary>
        /// <param name="turn_on"></param>
        void BrakeLight(bool turn_on)
        {
            // A brighter tail light marks braking (1.2); 0.65 is the normal glow while driving.
            if (tail_light != null)
            {
                if (turn_on)
                {
                    tail_light.intensity = 1.2f;
                }
                else
                {
                    tail_light.intensity = 0.65f;
                }
            }
        }

        protected override void Start()
        {
            base.Start();
            // Allocates the window only if nothing has assigned it yet, so an array set before
            // Start is kept.
            if (RoadNodesReserved == null)
            {
                RoadNodesReserved = new RoadNode[NodesWeRequire];
            }
        }


        /// <summary>
        /// Builds the inspector text for this vehicle; aircraft get an empty string.
        /// </summary>
        public override string Inspect(GameObject tab)
        {
            if (GetComponent<Aircraft>() != null)
            {
                return string.Empty;
            }
            string inspection_string = "状态：" + fsm.State.ToString();
            inspection_string += "\nVIN: " + this.VIN;
            inspection_string += "\nIsOnLocation: " + this.isOnLocation;
            if (graph_path != null)
            {
                // The last path cell is the destination, and the cell at path_index is the one
                // being driven to.
                inspection_string += "\n目标:" + graph_path[graph_path.Count - 1].node.position;
                inspection_string += "\nNextStep: " + graph_path[path_index].node.position;
            }
            inspection_string += "\nRepaths: " + total_repaths;
            inspection_string += "\nPathIndex: " + path_index;
            inspection_string += "\nNeighborType: " + this.neighborType.ToString();
            inspection_string += "\nDeadlockBreaker: " + this.vehicle.DeadlockBreaker;
            inspection_string += "\n<b>Nodes We Have (" + NodesWeHave.Count + ")</b>";
            // Length is the window size and counts empty slots as well as filled ones.
            inspection_string += "\n<b>Nodes Reserved (" + RoadNodesReserved.Length + ")</b>";
            inspection_string += "\nRoadNodesReserved:";
            for (int i = 0; i < RoadNodesReserved.Length; i++)
            {
                if (RoadNodesReserved[i] == null)
                {
                    inspection_string += "\n" + i + "Null";
                    continue;
                }
                inspection_string += "\n" + i + " --> " + pathfinder.map.GetNode(RoadNodesReserved[i]).id;
            }

            // Shows whether path_index has run past the end of the path.
            if (graph_path != null)
                inspection_string += "\n\n[graph_path.Count] " + graph_path.Count + " <= " + path_index + " [path_index] == " + (graph_path.Count <= path_index);
            else
                inspection_string += "\n\ngraph_path is null..";

            return inspection_string;
        }
        /// <summary>
        /// Switches off the debug highlights on DebugNodes; aircraft skip this.
        /// </summary>
        private void InspectDeactivate()
        {
            if (GetComponent<Aircraft>() != null)
            {
                return;
            }
            foreach (RoadNode rn in DebugNodes)
            {
                rn.DebugLight(false, Color.clear);
            }
            
        }

        /// <summary>
        /// Offers a "Break Deadlock" button only while the flag is unset; clicking it sets
        /// vehicle.DeadlockBreaker.
        /// </summary>
        public void InspectActivate(GameObject tab)
        {
            if (vehicle != null)
            {
                if (!vehicle.DeadlockBreaker)
                    tab.GetComponent<UITab>().AddButton("Break Deadlock", () => { vehicle.DeadlockBreaker = true; }, null);
            }
        }
        
        /// <summary>
        /// Looks up the road node under the vehicle's current world position, converted to game
        /// coordinates.
        /// </summary>
        public RoadNode MyCurrentNode()
        {
            return RoadNode.At(Game.current.WorldToGameCoords(transform.position));
        }

        /// <summary>
        /// New node comes in -- old nodes get popped off back and released... sorry your space is so limited :D
        /// </summary>
        /// <param name="new_node"></param>
        private void CycleIt(RoadNode new_node)
        {
            // Releases everything held, then shifts the window and claims it again. With a window
            // of 4, [A,B,C,D] plus new cell N gives [N,A,B,C]: D is dropped, and diagonal corner
            // cells are freed until AccountForTailDiagonals claims them again.
            ReleaseNodes(NodesWeHave);
            NodesWeHave.Clear();

            RoadNode[] newa = new RoadNode[NodesWeRequire];
            newa[0] = new_node;
            // Copies the first NodesWeRequire-1 old slots one place down, so the oldest slot is
            // discarded.
            for (int j = 0; j < NodesWeRequire - 1; j++)
            {
                newa[j + 1] = RoadNodesReserved[j];
            }
            RoadNodesReserved = newa;

            // Only non-null slots are marked and tracked, so a partly filled window after a fresh
            // start works.
            for (int j = 0; j < RoadNodesReserved.Length; j++)
            {
                if (RoadNodesReserved[j] == null)
                {
                    continue;
                }
                RoadNodesReserved[j].occupied_by = vehicle;
                NodesWeHave.Add(RoadNodesReserved[j]);
            }

        }

        /// <summary>
        /// Drive to any random road node within the zone with attempt to directly drive to node
        /// </summary>
        /// <param name="zone"></param>
        /// <param name="doOnArrivalAction"></param>
        /// <returns></returns>
        public bool DriveTo(Zone zone, System.Action doOnArrivalAction = null)
        {
            // Picks a goal among the zone's road nodes nearest to the vehicle. Candidates without
            // a graph node or without neighbours are dropped because no path could lead to them.
            List<RoadNode> possible_dests = Util.NearestRoadNodes(MyCurrentNode(), zone);
            possible_dests.RemoveAll(e => e.Node == null || e.Node.neighbors == null || e.Node.neighbors.Count == 0);
            possible_dests = possible_dests.Slice(6);
            // The integer Random.Range excludes its upper bound, so the goal is the nearest or
            // second nearest cell, or the only cell when just one remains.
            RoadNode alt = possible_dests[UnityEngine.Random.Range(0, Mathf.Min(2, possible_dests.Count))];
            // The cells not chosen become fallbacks, and fromZone is true so the next call keeps
            // them.
            possible_dests.Remove(alt);
            alternativeDestinations = possible_dests;
            // Drives to the chosen node's bottomLeft corner as a world target.
            return DriveTo(alt.bottomLeft, doOnArrivalAction, true);
        }


        /// <summary>
        /// Tells Vehcile To Drive to a speific node
        /// 
        /// use "from zone" if you're driveing to a specific node within a zone -- alteranteivly it  will clear all other destinations
        /// </summary>
        /// <param name="target"></param>
        /// <param name="doOnArrivalAction"></param>
        /// <param name="fromZone"></param>
        /// <returns></returns>
        public bool DriveTo(Vector2 target, System.Action doOnArrivalAction = null, bool fromZone = false)
        {
            // A direct call with fromZone false drops any zone fallbacks left from an earlier zone
            // trip.
            if (!fromZone)
            {
                alternativeDestinations.Clear();
            }
            isOnLocation = false;
            onArrivalAction = doOnArrivalAction;

            // The graph is rebuilt and the map and neighbour type are set again, because the
            // pathfinder is shared and TryRepath switches it to Forward neighbours.
            pathfinder.map.InitializeGraph();
            pathfinder.a2d.map = pathfinder.map;
            pathfinder.a2d.neighborType = neighborType;

            // graph_path receives the new path; progress fields are reset below because they index
            // into it.
            bool found = pathfinder.a2d.FindPath(transform.position, target, out graph_path);

            path_index = 0;
            next_cell = null;
            total_repaths = 0;
            _targets = null;
            // The needed-node cache is keyed by path_index, so entries from the old path would be
            // wrong for the new one.
            cachedNodeList.Clear();
            
            // With no path, a vehicle that holds nothing claims its start cell if it is free, so
            // it still blocks its own spot while idle.
            if (found == false)
            {
                if (NodesWeHave.Count == 0)
                {
                    if (pathfinder.a2d.startNode != null)
                    {
                        if (!pathfinder.a2d.startNode.roadNode.IsInUse(vehicle))
                        {
                            NodesWeHave.Add(pathfinder.a2d.startNode.roadNode);
                            pathfinder.a2d.startNode.roadNode.occupied_by = vehicle;
                            RoadNodesReserved = new RoadNode[NodesWeRequire];
                            RoadNodesReserved[0] = pathfinder.a2d.startNode.roadNode;
                        }
                    }
                }
                Debug.Log("No Path -- trying to go from " + this.transform.position + " to " + target + " || " + neighborType.ToString() + " - ", this.gameObject);
                fsm.ChangeState(NavigationStates.Idle);
                return false;
            }
            // Success with a null path means the vehicle already stands on the goal.
            if (found == true && graph_path == null)///already here
            {
                fsm.ChangeState(NavigationStates.Idle, true);
                return true;
            }
            else
            {
                fsm.ChangeState(NavigationStates.DriveNextNode);
                return true;
            }
        }

        /// <summary>
        /// Tells Vehcile To Drive to a set nodes -- nice to hand them a parking lot of roadnodes so they can try to park at any one of the nodes in the lot
        /// </summary>
        /// <param name="targets"></param>
        /// <param name="doOnArrivalAction"></param>
        /// <param name="fromZone"></param>
        /// <returns></returns>
        public bool DriveTo(List<RoadNode> targets, System.Action doOnArrivalAction = null, bool fromZone = false)
        {
            // Same flow as the Vector2 overload, but the search may end at any node in targets,
            // such as any space in a parking lot.
            if (!fromZone)
            {
                alternativeDestinations.Clear();
            }
            isOnLocation = false;
            onArrivalAction = doOnArrivalAction;

            pathfinder.map.InitializeGraph();
            pathfinder.a2d.map = pathfinder.map;
            pathfinder.a2d.neighborType = neighborType;
            // Stored so that TryRepath searches for the same set of goals again.
            _targets = targets;

            bool found = pathfinder.a2d.FindPath(transform.position, targets, out graph_path);

            path_index = 0;
            next_cell = null;
            total_repaths = 0;
            cachedNodeList.Clear();

            // A failed search claims the free start cell only when the vehicle holds nothing, as
            // in the single-target overload.
            if (found == false)
            {
                if (NodesWeHave.Count == 0)
                {
                    if (pathfinder.a2d.startNode != null)
                    {
                        if (!pathfinder.a2d.startNode.roadNode.IsInUse(this.vehicle))
                        {
                            NodesWeHave.Add(pathfinder.a2d.startNode.roadNode);
                            pathfinder.a2d.startNode.roadNode.occupied_by = this.vehicle;
                            RoadNodesReserved = new RoadNode[NodesWeRequire];
                            RoadNodesReserved[0] = pathfinder.a2d.startNode.roadNode;
                        }
                    }
                }
                // Logs the first target's centre when the list is not empty.
                Debug.Log("No Path -- trying to go from " + this.transform.position + " to " + (targets.Count > 0 ? targets[0].VisualCenter() : target), this.gameObject);
                fsm.ChangeState(NavigationStates.Idle);
                return false;
            }
            if (found == true && graph_path == null) ///already here
            {
                fsm.ChangeState(NavigationStates.Idle, true);
                return true;
            }
            else
            {
                fsm.ChangeState(NavigationStates.DriveNextNode);
                return true;
            }
            
        }

        /// <summary>
        /// We attempt to lock our nodes if we can't we go the Drive Stuck (aka WaitRepath) fsm (state) 
        /// </summary>
        private bool ReserveNextNodes()
        {
            // All or nothing: if any needed node reports IsInUse for this vehicle, none are
            // claimed and false is returned; otherwise each node is marked, and added to
            // NodesWeHave only once.
            bool occupied = false;
            var nodeslist = nodes_we_need();
            for (int i = 0; i < nodeslist.Count; i++ )
            {
                if (nodeslist[i].IsInUse(vehicle))
                {
                    occupied = true;
                }
            }

            if (!occupied)
            {
                for (int i = 0; i < nodeslist.Count; i++)
                {
                    nodeslist[i].occupied_by = vehicle;
                    if (!NodesWeHave.Contains(nodeslist[i]))
                        NodesWeHave.Add(nodeslist[i]);
                }
            }
            return !occupied;
        }
        /// <summary>
        /// The diagonal-corner cache lives on Game.current, so every vehicle shares it and it
        /// belongs to the current game instance.
        /// </summary>
        public static Dictionary<AdjacentDiagonalsKey, List<RoadNode>> cached_DiagonAdjacents 
        {
            get 
            {
                return Game.current.VehicleMovement_cached_DiagonAdjacents;
            }
        }

        /// <summary>
        /// Cache key for a pair of nodes. Default struct equality compares both fields, so (a,b)
        /// and (b,a) are separate entries.
        /// </summary>
        public struct AdjacentDiagonalsKey
        {
            public RoadNode node1;
            public RoadNode node2;
            public AdjacentDiagonalsKey(RoadNode node1, RoadNode node2)
            {
                this.node1 = node1;
                this.node2 = node2;
            }
        }
        /// <summary>
        /// For two diagonal neighbours, finds the two other corners of their 2×2 square by turning
        /// each end 90° about the midpoint. For (0,0) and (1,1), the centre is (0.5,0.5) and the
        /// results are (1,0) and (0,1), whichever way the turn goes. Corners are kept only if a
        /// road node and a graph node exist there. Pairs that are not diagonal cache an empty list.
        /// </summary>
        public static List<RoadNode> GetDiagonalAdjacentExtras(RoadNode rn1, RoadNode rn2)
        {
            AdjacentDiagonalsKey k = new AdjacentDiagonalsKey(rn1, rn2);
            
            if (cached_DiagonAdjacents.ContainsKey(k))
            {
                return cached_DiagonAdjacents[k];
            }
            
            Game.current.Map().vehiclePathfinder.map.InitializeGraph();
            List<RoadNode> cornerNodes = new List<RoadNode>();
            if (VehicleMovement.IsDiagonalNeighbor(rn1, rn2))
            {
                Node n1 = Game.current.Map().vehiclePathfinder.map.GetNode(rn1);
                Node n2 = Game.current.Map().vehiclePathfinder.map.GetNode(rn2);
                Node ee = null;
                Vector2 n1n2c = (n1.position + n2.position) * 0.5f;
                
                Vector2 n1extraPoint = Util.RotatePointAroundPivot(n1.position, n1n2c, new Vector3(0, 0, 90));
                Vector2 n2extraPoint = Util.RotatePointAroundPivot(n2.position, n1n2c, new Vector3(0, 0, 90));

                RoadNode extra1 = RoadNode.At(Game.current.WorldToGameCoords(n1extraPoint));
                RoadNode extra2 = RoadNode.At(Game.current.WorldToGameCoords(n2extraPoint));

                if (extra1 != null)
                {
                    
                    if ((ee = Game.current.Map().vehiclePathfinder.map.GetNode(extra1)) != null)
                    {
                        cornerNodes.Add(ee.roadNode);
                    }
                }
                if (extra2 != null)
                {
                     if ((ee = Game.current.Map().vehiclePathfinder.map.GetNode(extra2)) != null)
                    {
                        cornerNodes.Add(ee.roadNode);
                    }
                }
            }
            // Stored under a new key equal to k, so the lookup that follows finds this list.
            cached_DiagonAdjacents.Add (new AdjacentDiagonalsKey(rn1, rn2), cornerNodes);
            return cached_DiagonAdjacents[k];
        }
        /// <summary>
        /// True only when the two graph nodes are linked in either direction and differ in both x
        /// and y.
        /// </summary>
        public static bool IsDiagonalNeighbor(RoadNode rn1, RoadNode rn2)
        {
            Game.current.Map().vehiclePathfinder.map.InitializeGraph();
            Node n1 = Game.current.Map().vehiclePathfinder.map.GetNode(rn1);
            Node n2 = Game.current.Map().vehiclePathfinder.map.GetNode(rn2);
            Vector2 diff = n1.position - n2.position;
            bool b1 = n1.neighbors.Contains(n2) || n2.neighbors.Contains(n1);
            bool b2 = !(diff.x == 0 || diff.y == 0);
            if (b1 && b2)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Needed-node lists per path index; each is built once per path and cleared whenever
        /// graph_path is replaced.
        /// </summary>
        private Dictionary<int, List<RoadNode>> cachedNodeList = new Dictionary<int, List<RoadNode>>();
        /// <summary>
        /// Returns the nodes that must be free before driving the current step. At index 0 this is
        /// the start cell; after that it is any diagonal corner cells of the step, and then the
        /// target cell (or the last cell once the index runs past the end). Tail corners are
        /// claimed first, on every call, even when the list comes from the cache.
        /// </summary>
        private List<RoadNode> nodes_we_need()
        {
            AccountForTailDiagonals();
            if  (cachedNodeList.ContainsKey(path_index))
            {
                return cachedNodeList[path_index];
            }
            List<RoadNode> nodelist = new List<RoadNode>();
            if (path_index == 0)
            {
                nodelist.Add(graph_path[0].node.roadNode);
            }
            AccountForDiagonals(ref nodelist);
            if (path_index < graph_path.Count)///even during DRIVE_NEXT NODE -- we imply that we're driving to an additional node after the next one
            {
                nodelist.Add(graph_path[path_index].node.roadNode);
            }
            else
            {
                nodelist.Add(graph_path[graph_path.Count -1].node.roadNode);
            }
            
            cachedNodeList.Add(path_index, nodelist);

            return cachedNodeList[path_index];
        }
        /// <summary>
        /// Claims free corner cells for each pair of consecutive reserved cells, so a diagonal move
        /// already made keeps its corners blocked. There is no Contains check here, so a node can
        /// appear in NodesWeHave more than once.
        /// </summary>
        private void AccountForTailDiagonals()
        {
            ///examine your current reserved nodes and make sure you take account for any diagonal extra nodes
            for (int i = 1; i < RoadNodesReserved.Length; i ++)
            {
                if (RoadNodesReserved[i] != null && RoadNodesReserved[i - 1] != null)
                {
                    var extras = GetDiagonalAdjacentExtras(RoadNodesReserved[i], RoadNodesReserved[i - 1]);
                    for (int j = 0; j < extras.Count; j++)
                    {
                        if (!extras[j].IsInUse(vehicle))
                        {
                            extras[j].occupied_by = vehicle;
                            NodesWeHave.Add(extras[j]);
                        }
                    }
                    
                }
            }
        }
        /// <summary>
        /// Adds the corner cells of the diagonal step from path_index-1 to path_index. If no corner
        /// is free, the first one is still added, so ReserveNextNodes finds it in use and the
        /// vehicle waits. With doReserve set, free corners are claimed at once.
        /// </summary>
        private void AccountForDiagonals(ref List<RoadNode> nodelist, bool doReserve = false)
        {
            if (path_index > 0)
            {
                ///Basically check the previous node to the current node for extra diagonal nodes to reserve
                List<RoadNode> extras = GetDiagonalAdjacentExtras(graph_path[path_index - 1].node.roadNode, graph_path[path_index].node.roadNode);
                bool added = false;
                if (extras.Count > 0)
                {
                    for (int j = 0; j < extras.Count; j++)
                    {
                        if (!extras[j].IsInUse(this.vehicle))
                        {
                            nodelist.Add(extras[j]);
                            added = true;
                            if ((doReserve))
                            {
                                extras[j].occupied_by = this.vehicle;
                                NodesWeHave.Add(extras[j]);
                            }
                        }
                    }
                if (!added)
                {
                    nodelist.Add(extras[0]);
                }
                }
            }
        }

        /// <summary>
        /// Returns the first free corner cell of a diagonal pair, else the first corner, or null
        /// when the pair is not diagonal.
        /// </summary>
        private RoadNode findExtra(RoadNode rn1, RoadNode rn2)
        {
            List<RoadNode> extras = GetDiagonalAdjacentExtras(rn1, rn2);
            if (extras.Count > 0)
            {
                for (int j = 0; j < extras.Count; j++)
                {
                    if (!extras[j].IsInUse(this.vehicle))
                    {
                        return extras[j];
                    }
                }
                return extras[0];
            }
            return null;
        }

        /// <summary>
        /// Static, so every vehicle writes its repath result to this one list.
        /// </summary>
        public static List<CooperativeAstar.Cell2D> possible_new_path;

        /// <summary>
        /// Searches again from the current position with Forward neighbours, and tells the
        /// pathfinder which vehicle is asking. On success, path_index 1 skips the start cell where
        /// the vehicle already sits. The return value depends on whether possible_new_path holds
        /// cells, not on found.
        /// </summary>
        private bool TryRepath()
        {
            pathfinder.map.InitializeGraph();
            pathfinder.a2d.map = pathfinder.map;
            pathfinder.a2d.neighborType = CooperativeAstar.Cell2D.NeighborType.Forward;
            pathfinder.a2d.vehicle = vehicle;///tell the pathfind engine who the vehicle trying to drive

            bool found = false;
            if (_targets == null)
                found = pathfinder.a2d.FindPath(transform.position, graph_path[graph_path.Count - 1].node.position, out possible_new_path);
            else
                found = pathfinder.a2d.FindPath(transform.position, _targets, out possible_new_path);
            
            if (found)
            {
                path_index = 1;
                graph_path = possible_new_path;
                next_cell = null;
                total_repaths = 0;
                cachedNodeList.Clear();
            }
            return (possible_new_path != null && possible_new_path.Count > 0);
        }

        /// <summary>
        /// Null means the next step has not been fetched and reserved yet; it is set on the first
        /// update of each step.
        /// </summary>
        private CooperativeAstar.Cell2D next_cell;
        /// <summary>
        /// Per-frame driving step; it does nothing while game time is paused.
        /// </summary>
        private void DriveNextNode_Update()
        {
            if (GameTimer.Speed == 0)
                return;
            if (next_cell == null)
            {
                next_cell = graph_path[path_index];///pull the next node -- dont' forget we're Vector3 units not Vector2 -- so Vector2 calc will confuse us....
                // A failed reservation stops the car, turns the brake light on and switches to
                // waiting, with the stuck timer starting from zero.
                if (!ReserveNextNodes())
                {
                    GameTimeStuck = 0;
                    MyVehicleSpeed = 0;

                    BrakeLight(true);
                    fsm.ChangeState(NavigationStates.WaitAndRepath, true);
                    return;
                }
                
            }
            

            // Arriving is judged by the road node under the vehicle, not by exact position.
            if (MyCurrentNode() == next_cell.node.roadNode)
            {
                // At the last cell, the window is shifted and the final nodes are claimed before
                // going idle on location.
                if (graph_path.Count <= path_index + 1)
                {
                    CycleIt(next_cell.node.roadNode);
                    ReserveNextNodes();
                    total_repaths = 0;
                    isOnLocation = true;
                    MyVehicleSpeed = 0;
                    BrakeLight(true);
                    fsm.ChangeState(NavigationStates.Idle, true);
                    return;
                }
                else
                {
                    // Otherwise the index moves on and the method calls itself, so the next step
                    // is reserved in the same frame.
                    CycleIt(next_cell.node.roadNode);

                    path_index++;
                    next_cell = null;
                    DriveNextNode_Update();
                    return;
                }
            }
            else
            {
                ///TURNING  check Pt.1 
                if (AreWeTurning())
                {
                    // While turning, speed moves toward half the maximum. With a maximum of 5, a
                    // speed of 3 drops by 0.1 each frame, and a speed of 1 rises by 0.1 up to 2.5.
                    if (MyVehicleSpeed >= (MyVehicleSpeedMax / 2))
                    {
                        MyVehicleSpeed = Mathf.Clamp(MyVehicleSpeed -.1f, 0, MyVehicleSpeedMax);
                    }
                    else
                    {
                        MyVehicleSpeed = Mathf.Clamp(MyVehicleSpeed + .1f, 0, MyVehicleSpeedMax / 2);
                    }
                }
                else
                {
                    // On a straight line the vehicle accelerates by 0.1 per frame up to the
                    // maximum.
                    MyVehicleSpeed = Mathf.Clamp(MyVehicleSpeed + .1f, 0, MyVehicleSpeedMax);
                }


            }
            ///This Action Must come after -- no turning or driving after arrival
            if (ShouldSlowDown())
            {
                // Eases toward a crawl that scales with game speed, at a rate set by the frame
                // tick.
                MyVehicleSpeed = Mathf.Lerp(MyVehicleSpeed, 0.1f * GameTimer.Speed, GameTimer.tick * 2f);
            }

            // Moves straight toward the cell centre by speed × tick, without overshooting it.
            transform.position = Vector3.MoveTowards(transform.position, next_cell.node.position, GameTimer.tick * MyVehicleSpeed);

            Vector2 toNextCell = next_cell.node.position - (Vector2)transform.position;
            Vector2 ThrottleDir = toNextCell.normalized;
            float angle = Vector2.Angle(ThrottleDir, Forward);
            float other_angle = 180 - angle;
            // When the target lies almost exactly behind (within half a degree of 180°), the aim
            // is turned 90° to a random side, so the rotation has a definite direction to start
            // in.
            if (other_angle < .5f)
            {
                ThrottleDir = Util.RotatePointAroundPivot(ThrottleDir, Vector3.zero, new Vector3(0, 0, RandomInstance.rand.NextDouble() < 0.5 ? 90 : - 90)).normalized;

            }
            // Turning speed depends on driving speed, capped at 1.75 radians per second, so a
            // stopped vehicle does not turn.
            Forward = Vector3.RotateTowards(Forward, ThrottleDir, Mathf.Max(0, Mathf.Clamp(MyVehicleSpeed, 0, 1.75f)) * GameTimer.tick, 0f);

            BrakeLight(false);
        }

        /// <summary>
        /// True on the final step, or when the cell after the current target is held by another
        /// vehicle.
        /// </summary>
        bool ShouldSlowDown()
        {
            if (graph_path.Count == path_index +1) ///destination
            {
                return true;
            }
            // path_index+1 is valid here because the previous check already ruled out the last
            // step.
            if (graph_path[path_index + 1].node.roadNode.IsInUse(vehicle))
            {
                return true;
            }
            return false;
        }
        

        SpriteRenderer sr;
        /// <summary>
        /// Tints the vehicle's sprite for debugging; the renderer is fetched once and cached, and
        /// children are tinted only when asked.
        /// </summary>
        public void DebugLightUsUp(Color thecolor, bool children_too = false)
        {
            if (sr == null)
            {
                sr = GetComponent<SpriteRenderer>();
            }
            sr.color = thecolor;
            if (!children_too)
            {
                return;
            }
            SpriteRenderer[] srs = GetComponentsInChildren<SpriteRenderer>();
            foreach (SpriteRenderer _sr in srs)
            {
                _sr.color = thecolor;
            }
        }

        /// <summary>
        /// Compares Forward with the unit direction to the next cell; a difference under 0.005 on
        /// both axes counts as driving straight.
        /// </summary>
        private bool AreWeTurning()
        {
            Vector3 turn2 = Forward - (Vector2)(next_cell.node.position - (Vector2)transform.position).normalized;
            if (Mathf.Abs(turn2.x) < .005f && Mathf.Abs(turn2.y) < .005f)
            {
                return false;
            }
            else
            {
                return true;
            }

        }

        /// <summary>
        /// Runs each frame while blocked. An alternative destination reached counts as arrival;
        /// otherwise there is a 30% chance per frame to retry the reservation, and a full repath
        /// once the stuck time runs out.
        /// </summary>
        private void WaitAndRepath_Update()
        {
            if (GameTimer.Speed == 0)
                return;
            GameTimeStuck += GameTimer.tick;
            // Ends the trip when the newest reserved cell is one of the zone's fallback cells.
            if (alternativeDestinations.Contains(RoadNodesReserved[0]))
            {
                total_repaths = 0;
                isOnLocation = true;
                MyVehicleSpeed = 0;
                BrakeLight(true);
                fsm.ChangeState(NavigationStates.Idle, true);
            }
            else if (UnityEngine.Random.Range(0f, 1f) > .7f && ReserveNextNodes())
            {
                GameTimeStuck = 0;
                total_repaths = 0;
                fsm.ChangeState(NavigationStates.DriveNextNode, true);
            }
            else if (GameTimeStuck > stuck_time_before_repath_attempt)
            {
                GameTimeStuck = 0;
                if (TryRepath())
                {
                    ///try to drive as soon as you had your alternative route
                    fsm.ChangeState(NavigationStates.DriveNextNode, true);
                }
                else
                {
                    // Computed before the increment. With total_repaths 0, 1, 2 and 3 or more, the
                    // next wait is 0, 1.5, 3 and 4 seconds.
                    stuck_time_before_repath_attempt = Mathf.Min(1.5f * (float)total_repaths, 4f);
                    if (UnityEngine.Random.Range(0f, 1f) > 0.9f)
                    {
                        // Sounds the horn on about 10% of failed repaths.
                        AkSoundEngine.PostEvent("Vehicle_Road_Horn", this.gameObject);
                    }
                    total_repaths++;
                }
            }
        }

        /// <summary>
        /// Releases each node in turn through the single-node overload.
        /// </summary>
        private void ReleaseNodes(List<RoadNode> nodes)
        {
            foreach(RoadNode n in nodes)
            {
                ReleaseNodes(n);
            }
        }
        
        /// <summary>
        /// Clears only nodes this vehicle owns, so reservations held by other vehicles are left
        /// alone, and repeated entries do no harm.
        /// </summary>
        private void ReleaseNodes(RoadNode node)
        {
            if (node.occupied_by == vehicle)
            {
                node.occupied_by = null;
            }
        }

        /// <summary>
        /// A disabled vehicle empties its window, releases every node it holds and switches off its
        /// debug highlights.
        /// </summary>
        void OnDisable()
        {
            RoadNodesReserved = new RoadNode[NodesWeRequire];
            ReleaseNodes(NodesWeHave);
            NodesWeHave.Clear();
            InspectDeactivate();
        }
        /// <summary>
        /// Save payload that holds only the reserved window.
        /// </summary>
        private class VehicleMovementData 
        {
            public RoadNode[] RoadNodesReserved;
        }
        UnityEngine.GameObject IJsonSaveable.gameObject
        {
            get
            {
                return this.gameObject;
            }
        }
        /// <summary>
        /// Golf carts and inactive objects save an empty payload whose array is null.
        /// </summary>
        public object GetData(object obj = null)
        {
            VehicleMovementData vmd = new VehicleMovementData();
            if (this.GetComponent<GolfCart>() == null && gameObject.activeSelf)
                vmd.RoadNodesReserved = this.RoadNodesReserved;
            return vmd;
        }
        /// <summary>
        /// Restores the window and marks each saved node as occupied by this vehicle again, under
        /// the same golf-cart and active checks as GetData.
        /// </summary>
        public void ReturnData(object obj)
        {
            VehicleMovementData vmd = obj as VehicleMovementData;
            if (this.GetComponent<GolfCart>() == null && gameObject.activeSelf)
            {
                this.RoadNodesReserved = vmd.RoadNodesReserved;
                foreach (RoadNode rn in this.RoadNodesReserved)
                {
                    if (rn != null)
                    {
                        rn.occupied_by = vehicle;
                        this.NodesWeHave.Add(rn);
                    }
                }
            }
        }
    }
}
