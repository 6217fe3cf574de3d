using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A* over the map's cells, for walkers and for bags on conveyors. Walkers move eight ways but
/// never cut the corner of a closed cell, bags four; a step costs its length plus the cost objects
/// and queues have added to the cell it enters. Cells without the searched property are closed
/// unless walls may be crossed; the goal cell itself can always be entered.
/// </summary>
public class AStar_Friendly
{
    private const float DIAGONAL = 1.41421356f;

    /// <summary>
    /// The last path found, from the start cell to the goal cell; empty when there is none.
    /// </summary>
    public List<Vector2> path = new List<Vector2>();

    private Cell.Property property = Cell.Property.Walkable;
    private bool canWalkThroughWalls;
    private GameMap map;
    private int width, height;
    private Node[] nodes;
    private int search;

    private class Node : IHeapItem<Node>
    {
        public int x, y;
        public float g, h;
        public Node parent;
        public int openedIn, closedIn;
        public int HeapIndex { get; set; }

        public int CompareTo(Node other)
        {
            int compare = (g + h).CompareTo(other.g + other.h);
            if (compare == 0) compare = h.CompareTo(other.h);
            return -compare;
        }
    }

    public void SetData(Cell.Property property)
    {
        this.property = property;
    }

    /// <summary>
    /// The node grid is kept between searches; it is rebuilt when the map has a new size.
    /// </summary>
    public void ResetCachedGrids(bool mapResized)
    {
        if (mapResized)
        {
            nodes = null;
        }
    }

    public void FindPath(Vector2 start, Vector2 end, bool canWalkThroughWalls)
    {
        path = new List<Vector2>();
        map = Game.current.Map();
        this.canWalkThroughWalls = canWalkThroughWalls;
        if (map.GetCell(start) == null || map.GetCell(end) == null)
        {
            return;
        }
        if (nodes == null || width != Game.current.size_x || height != Game.current.size_y)
        {
            width = Game.current.size_x;
            height = Game.current.size_y;
            nodes = new Node[width * height];
            for (int i = 0; i < nodes.Length; i++)
            {
                nodes[i] = new Node { x = i % width, y = i / width };
            }
        }
        // Nodes carry the number of the search that opened or closed them, so nothing needs
        // clearing between searches.
        search++;
        Node target = nodes[(int)end.y * width + (int)end.x];
        Node first = nodes[(int)start.y * width + (int)start.x];
        first.g = 0;
        first.h = Heuristic(first, target);
        first.parent = null;
        first.openedIn = search;
        Heap<Node> open = new Heap<Node>(nodes.Length);
        open.Add(first);

        while (open.Count > 0)
        {
            Node current = open.RemoveFirst();
            current.closedIn = search;
            if (current == target)
            {
                for (Node n = target; n != null; n = n.parent)
                {
                    path.Add(new Vector2(n.x, n.y));
                }
                path.Reverse();
                return;
            }
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dy = -1; dy <= 1; dy++)
                {
                    int x = current.x + dx, y = current.y + dy;
                    if ((dx == 0 && dy == 0) || x < 0 || y < 0 || x >= width || y >= height) continue;
                    Node next = nodes[y * width + x];
                    if (next.closedIn == search || (next != target && !IsOpen(x, y))) continue;
                    bool diagonal = dx != 0 && dy != 0;
                    // Bags keep to the belts' straight runs; only walkers and drivers cut across.
                    if (diagonal && property == Cell.Property.Conveyer) continue;
                    if (diagonal && (!IsOpen(current.x + dx, current.y) || !IsOpen(current.x, current.y + dy))) continue;

                    float g = current.g + (diagonal ? DIAGONAL : 1f) + map.GetCell(x, y).AddedCost(property);
                    if (next.openedIn != search)
                    {
                        next.openedIn = search;
                        next.g = g;
                        next.h = Heuristic(next, target);
                        next.parent = current;
                        open.Add(next);
                    }
                    else if (g < next.g)
                    {
                        next.g = g;
                        next.parent = current;
                        open.UpdateItem(next);
                    }
                }
            }
        }
    }

    private bool IsOpen(int x, int y)
    {
        return canWalkThroughWalls || map.GetCell(x, y).IsProperty(property, null);
    }

    /// <summary>
    /// Octile distance: the straight steps plus the diagonal ones, which cost DIAGONAL each.
    /// </summary>
    private static float Heuristic(Node a, Node b)
    {
        int dx = Mathf.Abs(a.x - b.x), dy = Mathf.Abs(a.y - b.y);
        return dx + dy + (DIAGONAL - 2f) * Mathf.Min(dx, dy);
    }
}
