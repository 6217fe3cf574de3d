using System.Collections.Generic;
using UnityEngine;
using Agent;

namespace CooperativeAstar
{
    /// <summary>
    /// A road-graph node at one time step: the search cell of the cooperative (space-time) A*.
    /// Waiting at a node is a move to the same node one step later.
    /// </summary>
    public class Cell3D : IHeapItem<Cell3D>
    {
        public Node node;
        public int t;
        public CellDirection direction;
        public Cell3D parent;
        /// <summary>
        /// The last earlier cell at another node, skipping the waits in between.
        /// </summary>
        public Cell3D uniqueParent;
        public int depth;
        public float gCost;
        public float hCost;
        public bool isDestination;
        /// <summary>
        /// False on a start cell whose parents come from the previous path: Rewind stops there.
        /// </summary>
        public bool parentIncludedInPath = true;
        public bool wasEphemeralEdge;
        public Vehicle vehicle;
        public List<NCKey> reservations = new List<NCKey>();
        private int heapIndex;

        public Cell3D(Node node, int t, CellDirection direction)
        {
            this.node = node;
            this.t = t;
            this.direction = direction;
        }

        public float fCost { get { return gCost + hCost; } }
        public int HeapIndex { get { return heapIndex; } set { heapIndex = value; } }
        public NCKey Key { get { return new NCKey(node, t); } }

        /// <summary>
        /// A pause is a step that stays on its parent's node.
        /// </summary>
        public bool isPause { get { return parent != null && parent.node == node; } }

        public void AddReservation(NCKey key)
        {
            if (!reservations.Contains(key))
            {
                reservations.Add(key);
            }
        }

        /// <summary>
        /// The cells one time step later: waiting here, and moving to each enabled neighbour node
        /// except back where the vehicle came from (or against its facing when it has no history).
        /// </summary>
        public List<Cell3D> neighbors()
        {
            var output = new List<Cell3D>();
            output.Add(new Cell3D(node, t + 1, direction));
            foreach (Node other in node.neighbors)
            {
                if (!other.enabled) continue;
                CellDirection d = GetNodeDirection(node, other);
                if (uniqueParent != null ? uniqueParent.node == other : !IsValidDirection(direction, d)) continue;
                output.Add(new Cell3D(other, t + 1, d));
            }
            return output;
        }

        /// <summary>
        /// The nearest ancestor on another node, or null.
        /// </summary>
        public Cell3D NextParentNonPause()
        {
            Cell3D p = parent;
            while (p != null && p.node == node)
            {
                p = p.parent;
            }
            return p;
        }

        /// <summary>
        /// Direction of travel from a to b along the axis that changes most; None when they share a
        /// position.
        /// </summary>
        public static CellDirection GetNodeDirection(Node a, Node b)
        {
            Vector2 delta = b.position - a.position;
            if (delta == Vector2.zero) return CellDirection.None;
            if (Mathf.Abs(delta.x) >= Mathf.Abs(delta.y))
                return delta.x > 0 ? CellDirection.East : CellDirection.West;
            return delta.y > 0 ? CellDirection.North : CellDirection.South;
        }

        /// <summary>
        /// Any move is valid without a facing; otherwise every move but turning right around.
        /// </summary>
        public static bool IsValidDirection(CellDirection facing, CellDirection next)
        {
            return facing == CellDirection.None || next == CellDirection.None || next != OppositeDirection(facing);
        }

        public static CellDirection OppositeDirection(CellDirection d)
        {
            switch (d)
            {
                case CellDirection.North: return CellDirection.South;
                case CellDirection.South: return CellDirection.North;
                case CellDirection.East: return CellDirection.West;
                case CellDirection.West: return CellDirection.East;
                default: return CellDirection.None;
            }
        }

        /// <summary>
        /// Lower fCost ranks higher, then lower hCost.
        /// </summary>
        public int CompareTo(Cell3D other)
        {
            int compare = fCost.CompareTo(other.fCost);
            if (compare == 0)
            {
                compare = hCost.CompareTo(other.hCost);
            }
            return -compare;
        }

        public override string ToString()
        {
            return ToString(string.Empty);
        }

        /// <summary>
        /// word labels the step (START, WAIT, NORTH...); verbosity 1 adds costs and reservations.
        /// </summary>
        public string ToString(string word, int verbosity = 0)
        {
            string s = "<b>Cell3D[</b>" + word + " " + node + " t=" + t + " " + direction;
            if (verbosity > 0)
            {
                s += " g=" + gCost + " h=" + hCost + " depth=" + depth + " reservations=" + reservations.Count;
                if (vehicle != null) s += " vehicle=" + vehicle.name;
            }
            return s + "<b>]</b>";
        }
    }
}
