/*
 * Plans a short, time-windowed path for one vehicle over cells that pair a graph node with a time
 * step, so vehicles can share roads by reserving nodes at given times. FindPath runs the search,
 * then releases the reservations the caller said to ignore and registers the new path in the
 * shared ReservationTable. The search is best-first on step cost plus an estimate from a backward
 * search component kept on the vehicle. It checks the vehicle's footprint against reservations at
 * every cell and stops at the destination or at window depth d. Each exit that builds a path
 * writes it to the owner through Rewind and copies the exit reason there.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Agent;

namespace CooperativeAstar
{
    public class Astar3D
    {
        public Node startNode;
        public Node targetNode;
        public Cell3D startCell;
        /// <summary>
        /// Window depth in time steps: a branch stops growing once it is this deep, and pauses fill
        /// up to it.
        /// </summary>
        private int d = 16;
        public int total_explored = 0;
        public int total_discovered = 0;
        public int total_invalidated = 0;
        public string exitReason = string.Empty;

        private Map map;
        private ReservationTable reservations;
        public ResumableAstar backwardSearch;
        private Vehicle vehicle;
        private AircraftMovement am;
        /// <summary>
        /// Shared across all instances, so each search gets a new pathID.
        /// </summary>
        public static int GLOBAL_PATH_COUNT = 0;
        /// <summary>
        /// Reservations the search may pass through; they are released after the search.
        /// </summary>
        private List<NCKey> ignoredReservations;
        private bool isAircraft;
        private bool success;
        private bool returnFirstPartialPath = true;
        public int pathID;
        private int planStartTime;
        /// <summary>
        /// Keys of expanded cells; ValidateFootprint1D rejects any cell already in it.
        /// </summary>
        private HashSet<NCKey> closedSet;
        private List<string> debugNodes = new List<string>();
        public bool fromPauseInPlace = false;
        public bool fromStealDestination = false;
        public bool triedStealingDestination = false;
        private bool trigger;
        public List<Vehicle> conflictAgents;
        /// <summary>
        /// Extra nodes treated like the target node; created empty on the first search if not set.
        /// </summary>
        public List<Node> goals;

        public Astar3D(Map _map)
        {
            map = _map;
            reservations = ReservationTable.instance;
        }


        /// <summary>
        /// When the caller passes a list, an aircraft's runway lock entries are appended to that
        /// same list. The runway lock is released with the ignored reservations and then registered
        /// again, so the aircraft keeps it alongside its new path.
        /// </summary>
        public void FindPath(Vector2 startPosition, Vector2 targetPosition, Vehicle vehicle, List<NCKey> ignoredReservations = null)
        {
            pathID = GLOBAL_PATH_COUNT++;

            this.ignoredReservations = ignoredReservations == null ? new List<NCKey>() : ignoredReservations;
            this.vehicle = vehicle;
            am = vehicle.am;
            isAircraft = vehicle is Aircraft;

            // Aircrafts must also release their runway reservations when packing up and leaving.
            if (isAircraft)
            {
                this.ignoredReservations.AddRange((vehicle as Aircraft).runwayExclusiveLock);
            }

            _Search(startPosition, targetPosition);

            reservations.Release(this.ignoredReservations);
            reservations.Register(am.path);
            if (isAircraft)
            {
                reservations.Register((vehicle as Aircraft).runwayExclusiveLock, vehicle);
            }
        }

        /// <summary>
        /// Asks each vehicle in conflictAgents to replan through Kick.
        /// </summary>
        public void AfterPath()
        {
            foreach(var agent in conflictAgents)
            {
                 UnityEngine.Debug.Log("Kicking via conflictAgents");
                 agent.am.Kick();
            }
        }

        /// <summary>
        /// Resets the per-search counters and flags. It returns false only in fatal cases: no start
        /// or target node, more than 5000 expansions, or a full heap. Every other exit produces a
        /// path and returns true.
        /// </summary>
        private bool _Search(Vector2 startPosition, Vector2 targetPosition)
        {

            // Heap capacity scales with map size; for example, a map of Size 500 allows 10000
            // entries. Hitting the limit ends the search as a fatal overflow.
            int allocated = map.Size * 20;
            Heap<TerminalNode> candidatePartialPaths = new Heap<TerminalNode>(allocated);
            Heap<Cell3D> discovered = new Heap<Cell3D>(allocated);
            var discoveredSet = new HashSet<NCKey>();
            closedSet = new HashSet<NCKey>();
            planStartTime = GameTimer.CurrentTimeStep;
            total_explored = 0;
            total_discovered = 0;
            total_invalidated = 0;
            fromPauseInPlace = false;
            fromStealDestination = false;
            triedStealingDestination = false;
            conflictAgents = new List<Vehicle>();


            TerminalNode firstPartialPath = null;

            Cell3D current;
            startNode = null;
            // Replanning continues from the cell the vehicle last reached rather than from its
            // drawn position.
            if (am.currentCell != null)
            {
                startNode = map.GetNode(am.currentCell.node.Object as RoadNode);
            }
            else
            {
                startNode = map.FindNodeAtPosition(startPosition);
            }
            targetNode = map.FindNodeAtPosition(targetPosition);



            // A position off the graph ends the search with false before any path is written.
            if (startNode == null)
            {
                UnityEngine.Debug.LogError("<b>Fatal Error:</b> off graph -- startNode doesn't exist at position=" + startPosition);
                return false;
            }
            if (targetNode == null)
            {
                UnityEngine.Debug.LogError("<b>Fatal Error:</b> off graph -- targetNode doesn't exist at position=" + targetPosition);
                return false;
            }

            if(goals == null)
            {
                goals = new List<Node>();
            }

            discovered.Add(current = this.startCell = InitializeStartCell());
            discoveredSet.Add(new NCKey(startNode, planStartTime + 1));

            float trueDistanceHeuristic;

            // Created on first use and reused by later searches on the same vehicle.
            if ((backwardSearch = vehicle.GetComponent<ResumableAstar>()) == null)
            {
                backwardSearch = vehicle.gameObject.AddComponent<ResumableAstar>();
            }

            // This value is only compared with E_NOPATH; per-node estimates come from
            // TrueDistanceHeuristic further down.
            trueDistanceHeuristic = backwardSearch.StartSearch(map, targetNode, startNode, vehicle);

            // This test needs Finished together with a heuristic that is E_NOPATH; when it
            // passes, the vehicle waits out the whole window and the path is marked unable to
            // move.
            if (backwardSearch.Finished && trueDistanceHeuristic == ResumableAstar.E_NOPATH)
            {
                UnityEngine.Debug.LogError("No path from " + startPosition + " [" + startNode + "] to " + targetPosition + " [" + targetNode + "] requiredClearance=" + vehicle.footprint.x + " TDH=" + trueDistanceHeuristic);

                fromPauseInPlace = true;
                exitReason = "PauseInPlace - literally no path exists";
                am.exit_reason = exitReason;
                PauseInPlace(current, d, true);
                am.path.cantMove = true;
                return true;
            }


            while (discovered.Count > 0)
            {
                current = discovered.RemoveFirst();
                closedSet.Add(current.Key);
                total_explored++;
                trigger = false;
                int window_size = d;


                if (total_explored > 5000)
                {
                    vehicle.Log("<b>Fatal Error:</b> infinite loop -- probably a single node evolved through time with no other neighbors");
                    return false;
                }


                // A destination cell reached within the window, off the runway and on the first
                // try, ends the search by parking there for the rest of the window. If any
                // footprint node is locked for this vehicle at that time, the attempt is given up
                // for this search and expansion continues; forced-departure aircraft skip the lock
                // check.
                if (current.isDestination && !FootprintContainsRunway(current) && !triedStealingDestination && current.depth <= d)
                {
                    var footprint = FootprintAtCell(current);

                    foreach(Node f in footprint)
                    {
                        if (!(isAircraft && (vehicle as Aircraft).IsForcedDeparture) && reservations.IsNodeLockedForMe(f, current.t, vehicle))
                        {
                             UnityEngine.Debug.Log(vehicle.FormattedVIN() + "At Destination, Not first tho.");
                             triedStealingDestination = true;
                           break;
                        }
                    }

                    if (!triedStealingDestination)
                    {
                        fromStealDestination = true;
                        exitReason = "PauseInPlace - reached destination first";
                        am.exit_reason = exitReason;
                        PauseInPlace(current, d, true);
                        return true;
                    }
                }

                // The first cell popped at window depth is rewound into the path at once, since
                // returnFirstPartialPath is initialized true.
                if (current.depth >= window_size)
                {
                    var pathCandidate = new TerminalNode() { cell = current };
                    if (firstPartialPath == null)
                    {
                        firstPartialPath = pathCandidate;
                        if (returnFirstPartialPath)
                        {
                            exitReason = "Rollup [rewind only] first partialPath";
                            am.exit_reason = exitReason;
                            Rewind(firstPartialPath.cell);
                            return true;
                        }
                    }
                    candidatePartialPaths.Add(pathCandidate);
                    continue;
                }

                foreach (Cell3D neigh in current.neighbors())
                {
                    // Each step costs 1. Moving from a destination cell onto the target or a goal
                    // is free, so waiting at the destination costs nothing. A step whose footprint
                    // touches the runway costs 1 more, unless it lands on the target or a goal.
                    // Example: from g = 5, a runway-touching non-goal neighbor gets g = 7.
                    float gNeigh = 1;


                    if (current.isDestination)
                    {
                        if(neigh.node == targetNode || goals.Contains(neigh.node))
                        {
                            gNeigh = 0;
                        }

                    }


                    // runwayCost:
                    if (FootprintContainsRunway(neigh) && neigh.node != targetNode && !goals.Contains(neigh.node))
                    {
                        gNeigh++;
                    }

                    gNeigh += current.gCost;


                    if (vehicle.debugger)
                    {
                        vehicle.Log("Checking neigh=" + neigh.ToString("", 1) + ", cost=" + gNeigh + " neighbors=" + neigh.neighbors().Count);
                    }

                    // A neighbor is opened or reopened when it is new or reached more cheaply.
                    // uniqueParent skips wait cells on the same node, so it points at the last
                    // different node.
                    if (gNeigh < neigh.gCost || !discoveredSet.Contains(neigh.Key))
                    {
                        neigh.parent = current;
                        neigh.uniqueParent = neigh.node == current.node ? current.uniqueParent : current;
                        neigh.gCost = gNeigh;
                        neigh.depth = current.depth + 1;
                        neigh.isDestination = neigh.node == targetNode || goals.Contains(neigh.node);


                        // Rejected cells are counted but never added to the heap.
                        if (!ValidateFootprint1D(neigh))
                        {
                            total_invalidated++;
                            continue;
                        }
                        total_discovered++;


                        if (discovered.Count >= allocated - 1)
                        {
                            UnityEngine.Debug.LogError("<b>Fatal Error:</b> heap overflow -- probably no available paths");
                            return false;
                        }

                        // Destination cells get a zero estimate; cells the backward search marks
                        // unreachable are dropped.
                        neigh.hCost = neigh.isDestination ? 0 : backwardSearch.TrueDistanceHeuristic(neigh.node);


                        if(neigh.hCost == ResumableAstar.E_NOPATH)
                        {
                            total_invalidated++;
                            continue;
                        }

                        if (!discoveredSet.Contains(neigh.Key))
                        {
                            discovered.Add(neigh);
                            discoveredSet.Add(neigh.Key);
                        }
                        else
                        {
                            // Already queued, so the heap reorders it for its lower cost.
                            discovered.UpdateItem(neigh);
                        }
                    }
                }
            }




            // Reached only when the heap runs dry. With no candidate, the vehicle waits in place
            // from the last cell popped, and the search still returns true.
            if (candidatePartialPaths.Count > 0)
            {
                TerminalNode best = candidatePartialPaths.RemoveFirst();
                UnityEngine.Debug.Log("is the bestPartialPath == firstFound ? " + (best == firstPartialPath));


                exitReason = "Rewind BEST partialPath";
                am.exit_reason = exitReason;
                Rewind(best.cell);
                return true;
            }
            else
            {
                fromPauseInPlace = true;
                exitReason = "PauseInPlace - can't move";
                am.exit_reason = exitReason;
                PauseInPlace(current, d, true);
                return true;
            }
        }


        private void Rollup(Cell3D currentCell)
        {
            Cell3D parent = currentCell;
            int rollupDistance = 0;

            // Remove any previous reservations
            // E.g. if was traveling east->south, then have to remove reservations for:
            // - Node at parent
            // - Node at parent.parent

            while (parent != null && parent.parentIncludedInPath && parent.isPause)
            {
                // Remove any previous reservations
                parent.reservations.Clear();
                parent = parent.parent;
                parent.reservations.Clear();


                rollupDistance++;
            }

            if (rollupDistance > 0)
            {
                var footprint = FootprintAtCell(parent);
                foreach (Node node in footprint)
                {
                    parent.AddReservation(new NCKey(node, parent.t, true));
                }
            }

            // New path;
            Rewind(currentCell);
        }

        /// <summary>
        /// Chains wait cells on the same node, each one time step later, from the cell's depth up
        /// to window_size, reserving the footprint at every step. It then rewinds the chain into
        /// the path. Example: a cell at depth 3 with a window of 16 gains 13 wait cells.
        /// </summary>
        private void PauseInPlace(Cell3D currentCell, int window_size, bool isPersistent)
        {
            for (int i = currentCell.depth + 1; i <= window_size; i++)
            {
                Cell3D temp = new Cell3D(currentCell.node, currentCell.t + 1, currentCell.direction);
                temp.parent = currentCell;
                temp.uniqueParent = currentCell.uniqueParent;
                temp.gCost = 0;
                temp.hCost = 0;
                temp.depth = i;
                temp.isDestination = temp.node == targetNode || goals.Contains(temp.node);

                var footprint = FootprintAtCell(temp);

                foreach (Node node in footprint)
                {
                    temp.AddReservation(new NCKey(node, temp.t));
                }

                currentCell = temp;
            }

            // New path;
            Rewind(currentCell);
        }


        /// <summary>
        /// Collects the nodes the vehicle covers: the cell's node, then earlier non-pause cells
        /// along its parents, up to ceil(footprint.y / 10) + 1 nodes of size 1. Example:
        /// footprint.y = 25 gives 3 + 1 = 4 nodes, or fewer if the parent chain ends first.
        /// </summary>
        private List<Node> FootprintAtCell(Cell3D start)
        {
            List<Node> footprint = new List<Node>();
            Cell3D footCell = start;

            float width = Mathf.Ceil(vehicle.footprint.y / 10f) + 1;

            while (footCell != null && width > 0)
            {
                footprint.Add(footCell.node);
                width -= footCell != null ? footCell.node.size : 0;

                if (width <= 0)
                {
                    break;
                }


                footCell = footCell.NextParentNonPause();

            }

            return footprint;
        }


        /// <summary>
        /// Refreshes the start node from the map and builds the start cell at planStartTime. When
        /// the vehicle already has a current cell, its parent chain is reused with
        /// parentIncludedInPath false, so footprints still trail back over earlier nodes while
        /// Rewind stops at the start cell. Those old cells get their nodes refreshed and their
        /// reservations cleared.
        /// </summary>
        private Cell3D InitializeStartCell()
        {
            startNode = map.GetNode(startNode.Object as RoadNode);
            startCell = new Cell3D(startNode, planStartTime, CellDirection.None);
            startCell.isDestination = startCell.node == targetNode || goals.Contains(startCell.node);

            if (am.currentCell != null)
            {
                startCell.parent = am.currentCell.parent;
                startCell.uniqueParent = am.currentCell.uniqueParent;
                startCell.parentIncludedInPath = false;
                startCell.direction = am.currentCell.direction;

                Cell3D parent = startCell;

                while((parent = parent.parent) != null)
                {
                    // Update pause-in-plane node position
                    parent.node = map.GetNode(parent.node.Object as RoadNode);
                    parent.reservations.Clear();
                }

            }

            var footprint = FootprintAtCell(startCell);

            foreach (Node node in footprint)
            {
                startCell.AddReservation(new NCKey(node, planStartTime));
            }

            return startCell;

        }

        private bool isBackwards(Cell3D currentCell, Node nextNode)
        {
            if (currentCell.uniqueParent == null)
            {
                // Aircraft will start facing roughly what direction it started at the runway.
                CellDirection d = Cell3D.GetNodeDirection(currentCell.node, nextNode);
                return !Cell3D.IsValidDirection(currentCell.direction, d);
            }
            else
            {
                // MUST CHECK AGAINST UNIQUE_PARENT
                return currentCell.uniqueParent.node == nextNode;
            }
        }

        /// <summary>
        /// The target node never counts; otherwise, any footprint node whose road node is hidden
        /// counts as runway.
        /// </summary>
        private bool FootprintContainsRunway(Cell3D cell)
        {
            if (targetNode == cell.node)
            {
                return false;
            }

            var footprint = FootprintAtCell(cell);

            foreach (Node node in footprint)
            {
                if (node.roadNode.hidden)
                    return true;
            }

            return false;
        }


        /// <summary>
        /// Rejects expanded cells and, for aircraft, non-taxi nodes. Forced-departure aircraft then
        /// pass without reservation checks. Others need every footprint node free for them at the
        /// cell's time, and each free node is added to the cell's reservations as it is checked.
        /// </summary>
        private bool ValidateFootprint1D(Cell3D start)
        {
            if (closedSet.Contains(start.Key))
            {
                if (trigger) UnityEngine.Debug.Log("closedset");
                return false;
            }

            if (isAircraft && !start.node.isTaxi)
            {
                if (trigger) UnityEngine.Debug.Log("aircraft");
                return false;
            }

            if (isAircraft && (vehicle as Aircraft).IsForcedDeparture)
            {
                return true;
            }

            var footprint = FootprintAtCell(start);


            foreach (Node node in footprint)
            {
                if (!reservations.IsAvailableForMe(node, start.t, vehicle))
                {
                    if (trigger) UnityEngine.Debug.Log("footprint not available for me");
                    return false;
                }
                start.AddReservation(new NCKey(node, start.t));
            }
            return true;
        }

        /// <summary>
        /// Walks parents back from the end cell and stops after the first cell whose parent is not
        /// part of this path. It then reverses the list into start-to-end order and stores it as
        /// the owner's path.
        /// </summary>
        private void Rewind(Cell3D current)
        {
            List<Cell3D> rPath = new List<Cell3D>();


            Cell3D previous;

            do
            {
                rPath.Add(current);
                if (!current.parentIncludedInPath)
                    break;
                previous = current.parent;
                current = previous;
            } while (previous != null);

            rPath.Reverse();


            am.path = new Path(rPath, vehicle, debugNodes);


        }


    }
}
