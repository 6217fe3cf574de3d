using System;
using System.Collections.Generic;
using UnityEngine;

namespace CooperativeAstar
{
    /// <summary>
    /// C# implementation of A*.
    /// </summary>
    public class ResumableAstar : MonoBehaviour
    {
        /// <summary>
        /// While set, the next StartSearch throws away all search state and restarts from the given
        /// nodes.
        /// </summary>
        public bool Invalidated = true;
        public int bufferSize = 16;
        public LinkedList<Node> buffer = new LinkedList<Node>();

        /// <summary>
        /// All variables involved in the A* search procedure.
        /// </summary>
        private Map map;
        public Node startNode;
        public Node targetNode;
        private Cell2D currentCell; // Cell being processed.
        private Heap<Cell2D> openCells; // A* "Open" set.
        private Dictionary<Node, Cell2D> closedCells; // A* "Closed" set.
        private HashSet<NCKey> closedKeys;
        private HashSet<NCKey> openKeys;
        private Dictionary<NCKey, Cell2D> openLookup; // Open cells by key, to compare costs.
        /// <summary>
        /// Sentinel cost returned when the open set runs out before reaching the target.
        /// </summary>
        public static float E_NOPATH = 5000;
        public static float E_INVALID_INPUT = 1000;

        public bool Finished = false;
        private bool isAircraft;
        public int totalSearched = 0;
        private bool notopened;
        private bool isWorstCase;
        private float t_start;

        public float StartSearch(Map map, Node startNode, Node targetNode, Agent.Vehicle vehicle)
        {
            if (Invalidated)
            {            
                this.map = map;
                // Aircraft may only expand taxi nodes.
                isAircraft = vehicle.GetComponent<Agent.Aircraft>() != null;
                Finished = false;
                currentCell = null;
                openCells = new Heap<Cell2D>(map.Size);
                closedCells = new Dictionary<Node, Cell2D>();
                closedKeys = new HashSet<NCKey>();
                openKeys = new HashSet<NCKey>();
                openLookup = new Dictionary<NCKey, Cell2D>();
                totalSearched = 0;

                Invalidated = false;
                
                this.startNode = startNode;
                this.targetNode = targetNode;

                // Step 1) Add the starting cell to the open list.
                Cell2D startCell = new Cell2D(startNode);
                openCells.Add(startCell);
                openKeys.Add(new NCKey(startNode, 0, false));
                openLookup[startCell.Key] = startCell;
                
                // Step 2) Repeat the following until the target cell
                // has been added to the closed list.
                // ... This is handled in the ResumeSearch function.
            }

            // If the search is still valid, the existing state is reused and the search goes on
            // toward targetNode.
            return ResumeSearch(targetNode);
        }

        /// <summary>
        /// Returns the exact cost if the node is already closed; otherwise it runs the search
        /// further, which may move nodes into the closed set.
        /// </summary>
        public float TrueDistanceHeuristic(Node node)
        {
            if (closedCells.ContainsKey(node))
                return closedCells[node].gCost;

            return ResumeSearch(node);
        }

        /// <summary>
        /// Counts the nodes from node back to the start, both included, so the start alone gives 1;
        /// a node that is not closed gives -1.
        /// </summary>
        public int PathLength(Node node)
        {
            if (closedCells.ContainsKey(node))
            {
                int length = 0;

                Cell2D cell = closedCells[node];
                Cell2D temp;
                do
                {
                    length++;
                    temp = cell.parent;
                    cell = temp;
                }
                while (temp != null);

                return length;
            }
            return -1;
        }
        
        public float ResumeSearch(Node targetNode)
        {
            // A node closed in an earlier call already has its final cost.
            if (closedCells.ContainsKey(targetNode))
                return closedCells[targetNode].gCost;

            isWorstCase = false;
            this.targetNode = targetNode;

            // The heuristic depends on the target, so open cells are re-scored when the search
            // resumes toward a new one.
            UpdateCosts();

            // Step 2) Repeat the following until the target cell
            // has been added to the closed list.
            while (openCells.Count > 0)
            {
                // Step 3) Get the next open cell and scan it:
                // (3.1) Remove the cell from the open list and add it to the closed list.
                currentCell = openCells.RemoveFirst();

                closedKeys.Add(currentCell.Key);
				closedCells[currentCell.node] = currentCell;
                totalSearched++;

                // Scans neighbours in reverse, as chosen by NeighborType.Reverse.
                foreach (Cell2D neighbor in currentCell.neighbors(map, Cell2D.NeighborType.Reverse))
                {
                    Cell2D cell;
                    if (!openLookup.TryGetValue(neighbor.Key, out cell))
                        cell = neighbor;
                    // (3.2) Skip scanning the cell if it is already in the closed list or is not passable.
                    if (closedKeys.Contains(cell.Key))
                        continue;

                    if (isAircraft && !cell.node.isTaxi)
                        continue;

                    // (3.3) Calculate the cell costs.
                    float thisG = currentCell.gCost + 1.0f;

                    // Speed up by avoiding hidden things
                    if (cell.node.roadNode.hidden)
                    {
                        // Each step onto a hidden node costs 2.1 instead of 1.
                        thisG += 1.1f;
                    }

                    // Speed up by avoiding hidden things
                    if (cell.node.roadNode.hidden && currentCell.node.roadNode.hidden && !targetNode.roadNode.hidden)
                    {
                        // Moving between two hidden nodes costs another 5, or 7.1 in total, unless
                        // the target itself is hidden.
                        thisG += 5f;
                    }

                    // (3.4) Skip new scanned cell if it is already in the open list but this
                    // time it has an worse cost than what was previously found.
                    notopened = !openKeys.Contains(cell.Key);
                    if (thisG >= cell.gCost)
                    {
                        // notopened is set just above for every scanned cell.
                        if (!notopened)
                            continue;
                    }

                    // (3.5) The cell has passed all exclusion tests, so let's set up the cell
                    // parent and cost.
                    cell.parent = currentCell;
                    cell.gCost = thisG;
                    cell.hCost = Vector2.Distance(cell.node.defaultPosition, targetNode.defaultPosition);

                    // (3.6) If the new cell is not in the open list yet, add it to the "open list".
                    // If it is already in the "open list", update its position from the added cell.
                    if (notopened)
                    {
                        openCells.Add(cell);
                        openKeys.Add(cell.Key);
                        openLookup[cell.Key] = cell;
                    }
                    else
                    {
                        openCells.UpdateItem(cell);
                    }
                }

                // Step 4) Is the goal cell is in the closed list we end the search.
                // Otherwise return to step 3 and scan the next open cell.
                if (currentCell.node == targetNode)
                    return currentCell.gCost;
            }

            // An empty open set means every node reachable from the start has been closed.
            Finished = true;

            if (isWorstCase)
            {
                float time_saved = (Time.realtimeSinceStartup - t_start) * 1000f;
                Debug.LogError("Coulda saved ya " + time_saved + " ms!");
            }
            return E_NOPATH; // Failed to find path
        }

        /// <summary>
        /// Empties the heap and re-adds every cell so the new hCost values are sorted again.
        /// </summary>
        private void UpdateCosts()
        {
            List<Cell2D> reconsider = new List<Cell2D>();
            while (openCells.Count > 0)
                reconsider.Add(openCells.RemoveFirst());

            foreach (Cell2D cell in reconsider)
            {
                cell.hCost = Vector2.Distance(cell.node.defaultPosition, targetNode.defaultPosition);
                openCells.Add(cell);
            }
        }
    }
}
