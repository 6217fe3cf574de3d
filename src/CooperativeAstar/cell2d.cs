/*
 * Wraps a road Node as an A* search cell that holds path costs, a parent link for rebuilding the
 * path and a heap slot. It expands into fresh neighbour cells following the node's forward links,
 * reverse links or both.
 */
using System;
using System.Collections.Generic;
using Agent;

namespace CooperativeAstar
{
public class Cell2D : IHeapItem<Cell2D>, IComparable<Cell2D> {
    public float gCost;
    public float hCost;
    private int heapIndex;
    private int depth;
    public float fCost { get { return gCost + hCost; } }
    public Cell2D parent;
    public Node node;
    public int HeapIndex { get { return heapIndex; } set { heapIndex = value; } }
    public NCKey Key { get { return new NCKey(node, 0); } }
    public enum NeighborType
    {
	    Forward,
	    Reverse,
	    All
    }
    public Cell2D(Node node) {
	    this.node = node;
    }

    public override string ToString() {
	    return "<b>Cell2D[</b>" + node.ToString() + " " + gCost + "+" + hCost + "=" + fCost + "<b>]</b>";
    }

    /// <summary>
    /// Each call builds new Cell2D objects with zero costs and skips disabled nodes. With All,
    /// reverse links come first, and a node reached both ways appears only once.
    /// </summary>
    public List<Cell2D> neighbors(Map map, NeighborType type = NeighborType.Forward, Vehicle vehicle = null) {
	    var output = new List<Cell2D>();
	    var output_nodes = new List<Node>();
		if(type == NeighborType.Reverse  || type == NeighborType.All)
			foreach(var other in node.reversed_neighbors) {
			    if (!other.enabled) continue;
			    if (output_nodes.Contains(other)) continue;
				output.Add(new Cell2D(other));
				output_nodes.Add(other);
			}
		if(type == NeighborType.Forward  || type == NeighborType.All)
			foreach(var other in node.neighbors) {
			    if (!other.enabled) continue;
			    if (output_nodes.Contains(other)) continue;
				output.Add(new Cell2D(other));
				output_nodes.Add(other);
			}
		return output;
    }
    /// <summary>
    /// Orders cells by fCost, breaks ties by hCost, and negates the result so the cheaper cell
    /// compares as greater: fCost 5 against 7 returns 1.
    /// </summary>
    public int CompareTo(Cell2D nodeToCompare) {
	    int compare = fCost.CompareTo(nodeToCompare.fCost);
	    if (compare == 0) {
		    compare = hCost.CompareTo(nodeToCompare.hCost);
	    }
	    return -compare;
    }
}
}
