using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Graph of one conveyor subgraph: a node per conveyor tile, plus the tiles of its endpoints, joined
/// to their four neighbours. Used to work out which way bags flow along the belts.
/// </summary>
public class CNGraph
{
    public class Node
    {
        public Vector2 position;
        /// <summary>
        /// True for conveyor tiles, which show flow arrows; false for endpoint tiles.
        /// </summary>
        public bool isDrawable;
        public List<Node> neighbors = new List<Node>();
        /// <summary>
        /// The routes from the search's start to this node, each without the start and ending here.
        /// </summary>
        public List<List<Node>> paths = new List<List<Node>>();
        public NetworkAttachable.Endpoint endpoint;
    }

    private Dictionary<Vector2, Node> nodes = new Dictionary<Vector2, Node>();
    private static readonly Vector2[] directions = { Vector2.up, Vector2.right, Vector2.down, Vector2.left };

    public CNGraph(ConveyorNetwork2.Subgraph graph)
    {
        foreach (Vector2 v in graph.vectors)
        {
            nodes[v] = new Node { position = v, isDrawable = true };
        }
        foreach (NetworkAttachable.Endpoint e in graph.connectedEndpoints)
        {
            Node n;
            if (!nodes.TryGetValue(e.position, out n))
            {
                nodes[e.position] = n = new Node { position = e.position, isDrawable = false };
            }
            n.endpoint = e;
        }
        foreach (Node n in nodes.Values)
        {
            foreach (Vector2 d in directions)
            {
                Node other;
                if (nodes.TryGetValue(n.position + d, out other))
                {
                    n.neighbors.Add(other);
                }
            }
        }
    }

    /// <summary>
    /// The nodes the flow from the endpoint at start ends in, each with its shortest path from
    /// start. On a network with both producers and consumers (legit) these are the endpoints on the
    /// other side: consumers when toConsumers, else producers. Otherwise the flow runs to the dead
    /// ends of the belts.
    /// </summary>
    public List<Node> FindLeafTargets(Vector2 start, bool toConsumers, bool legit)
    {
        List<Node> leafs = new List<Node>();
        Node origin;
        if (!nodes.TryGetValue(start, out origin))
        {
            return leafs;
        }

        // Breadth-first from start gives each node its shortest route back.
        Dictionary<Node, Node> cameFrom = new Dictionary<Node, Node>();
        Queue<Node> open = new Queue<Node>();
        cameFrom[origin] = null;
        open.Enqueue(origin);
        while (open.Count > 0)
        {
            Node current = open.Dequeue();
            bool isLeaf = legit
                ? current.endpoint != null && current.endpoint.isConsumer == toConsumers
                : current.isDrawable && current.neighbors.Count <= 1;
            if (current != origin && isLeaf)
            {
                List<Node> path = new List<Node>();
                for (Node n = current; n != origin; n = cameFrom[n])
                {
                    path.Add(n);
                }
                path.Reverse();
                current.paths.Add(path);
                leafs.Add(current);
            }
            // Other endpoints end a route; the flow does not pass through them.
            if (current != origin && !current.isDrawable) continue;
            foreach (Node next in current.neighbors)
            {
                if (cameFrom.ContainsKey(next)) continue;
                cameFrom[next] = current;
                open.Enqueue(next);
            }
        }
        return leafs;
    }
}
