using UnityEngine;
using System.Collections.Generic;

/**
   Nodes are the pathfinding graph building block. A node has a UnityEngine position and can hold
   any number of arbitrarily typed data. You can put one or more (presumably) related nodes in a
   Set, and can make different set of nodes to represent multiple graphs (i.e. roads vs sidewalks).
**/
namespace CooperativeAstar
{
    /// <summary>
    /// A graph vertex wrapping one RoadNode; the id comes from a global counter in Map, so ids
    /// depend on the order nodes are built.
    /// </summary>
    public class Node
    {
        public RoadNode roadNode;
        public Vector2 position;
        public Vector2 defaultPosition;
        public int id;
        public bool visited = false;
        public int[] parents;
        public int[] descendants;
        public bool enabled = true;


        // "Neighbors" lists of nodeDescriptors that this node can move into (i.e. a one-way road may have 1 neighbor,
        // 2-way road may have 2).  We might want to be more specific than just allowing adjacents to be neighbors,
        // e.g. if two roads cross but one bridges the other.
        public List<Node> neighbors = new List<Node>();
        /// <summary>
        /// Holds the nodes that list this node as a neighbour, which gives the reverse edges.
        /// </summary>
        public List<Node> reversed_neighbors = new List<Node>();


        public Node(RoadNode _roadNode)
        {
            roadNode = _roadNode;
            position = defaultPosition = roadNode.transform.position;
            id = Map.curNodeID++;
        }


        public bool isOneWay
        {
            get
            {
                return roadNode != null && roadNode.prefix == "1way-road";
            }
         
        }

        public bool isTaxi
        {
            get
            {
                return roadNode != null && roadNode.prefix == "taxi";
            }
        }



        public string Name
        {
            get
            {
                return (roadNode.prefix == "taxi") ? "Taxi_Node #" + id : "#" + id;

            }
        }

        public float size
        {
            get
            {
                // Every node has size 1, which makes footprint width a plain count of nodes.
                return 1f;
            }
        }

        public Bounds bounds
        {
            get
            {
                return new Bounds(new Vector2(defaultPosition.x + 0.5f, defaultPosition.y + 0.5f), Vector2.one);
            }
        }

        public object Object
        {
            get
            {
                return this.roadNode;
            }
        }

        public override string ToString()
        {
            // Position Vector2.one is the despawn spot.
            if (position == Vector2.one)
            {
                return "DESPAWN";
            }

            return "" + Name + " at " + position;
        }

        public int AddNeighbor(Node other)
        {
            if (other == null)
                return 0;
            // allows us to look at the node's neighbors from a heuristic perspective. (i.e. for determining the exit an agent will take)
            if(!other.reversed_neighbors.Contains(this))
            {
                other.reversed_neighbors.Add(this);
            }

            if (neighbors.Contains(other))
                return 0;

            neighbors.Add(other);

            if (Map.SHOW_EDGES)
            {
                Map.draw(position, other.position);
            }

            // Returns 1 only when a new forward edge is added; AddNeighborPair therefore returns
            // 0, 1 or 2.
            return 1;
        }

        public int AddNeighborPair(Node other)
        {
            return AddNeighbor(other) + (other == null ? 0 : other.AddNeighbor(this));
        }

    }
}
