/*
 * Builds outlines around a set of grid cells. Each new cell contributes up to four unit edges,
 * skipping sides that face a finished wall (or a fence, in fence mode). Every new edge is then
 * merged into any existing edge that shares an endpoint, so the list grows into connected
 * polylines. Each edge records whether the cell across it is a finished indoor tile. Optimize
 * drops collinear points and orders the points by the indoor flags.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

public class EdgeSoup {
	private bool isFences = false;
	public List<Edge> edges = new List<Edge>();
	/// <summary>
	/// Cells already added; adding the same cell again is ignored.
	/// </summary>
	List<Vector2> positions = new List<Vector2>();
	
	public EdgeSoup(bool isFences = false) {
		this.isFences = isFences;
	}
	
	public void AddPosition(Vector2 position) {
		if (!positions.Contains(position)) {
			// The four sides run left, top, right, bottom, tracing
			// (x,y)→(x,y+1)→(x+1,y+1)→(x+1,y)→(x,y) around the cell.
			List<Edge> potentialEdges = new List<Edge>();
			
			// add leftEdge
			potentialEdges.Add(AddEdgeSoup(position, Vector2.left, position, position + Vector2.up));
			
			// add topEdge
			potentialEdges.Add(AddEdgeSoup(position, Vector2.up, position + Vector2.up, position + Vector2.one));
	
			// add rightEdge
			potentialEdges.Add(AddEdgeSoup(position, Vector2.right, position + Vector2.one, position + Vector2.right));
			
			// add bottomEdge
			potentialEdges.Add(AddEdgeSoup(position, Vector2.down, position + Vector2.right, position));

			// If no surviving edge faces outdoors, every surviving edge of this cell is flagged
			// fully indoors.
			int outdoorsCount = potentialEdges.Count(e => (e != null && !e.indoors));
			
			foreach (Edge edge in potentialEdges) {
				if (edge != null) {
					if (outdoorsCount == 0) {
						edge.isFullyIndoors = true;
					}
					InsertEdge(edge);
				}
			}
			
			positions.Add(position);
		}
	}
	
	private Edge AddEdgeSoup(
		                         Vector2 position,
		                         Vector2 direction,
		                         Vector2 start,
		                         Vector2 end) {
		// Looks at the neighbouring cell across this side. A finished blocking tile there means no
		// edge, so null is returned.
		GameTile wallTile = Game.current.Map().layers[GameMapLayer.WALLS].GetTileAt(position + direction);
		if (wallTile != null && wallTile.constructionState == GameTile.State.Finished) {
			if ((wallTile.name == "Fence" && isFences) || (wallTile.name == "Wall" && !isFences)) {
				return null;
			}
		}
		
		GameTile indoorTile = Game.current.Map().layers[GameMapLayer.INDOORS].GetTileAt(position + direction);
		bool indoors = (indoorTile != null && (indoorTile.constructionState == GameTile.State.Finished));
		
		return new Edge(start, end, indoors);
	}

	/// <summary>
	/// Merges repeatedly: after a join, the combined edge is carried forward and tested again, so
	/// one new edge can link several pieces. For example, (0,0)-(0,1) added beside (0,1)-(1,1)
	/// becomes a single three-point edge.
	/// </summary>
	private void InsertEdge(Edge edge) {
		edges.Add(edge);
		bool merged = false;
		do {
			merged = false;
			for (int i = 0; i < edges.Count; i++) {
				Edge other = edges[i];
				if (edge != other && other.connectsTo(edge)) {
					other.connect(edge);
					edges.Remove(edge);
					edge = other;
					merged = true;
					break;
				}
			}
		} while (merged);
	}

	public string ToString(bool withPath = false) {
		string str = "edgesoup = " + edges.Count + "\n";
		foreach (Edge edge in edges) {
			if (withPath) {
				edge.Display();
			}
			str = str + edge.ToString() + "\n";
		}
		return str;
	}

	/// <summary>
	/// Static, so it applies to every edge at once.
	/// </summary>
	public static bool dedupeEndpoint = true;//set this to false to display overlapping corners
	
	public class Edge {
		public List<Vector2> points = new List<Vector2>();
		public Vector2[] optimizedPointsArray;
		public int pointCount;
		/// <summary>
		/// Counts merged unit segments, including ones whose points were skipped as duplicates. A
		/// closed unit square has 4 points and a pathLength of 4.
		/// </summary>
		public int pathLength;
		public bool indoors;
		public bool isFullyIndoors;
		
		public Vector2 start { get {return points[0];} }
		public Vector2	end	  { get {return points[pointCount-1];} }
		
		public Edge(Vector2 s1, Vector2 s2, bool indoors) {
			points.Add(s1);
			points.Add(s2);
			this.indoors = indoors;
			
			pointCount = 2;
			pathLength = 1;
		}
		
		public override string ToString() {
			string str = start + " to " + end + " points=" + pointCount + " perimeter=" + pathLength + " fullyIndoors=" + isFullyIndoors;
			if (indoors) {
				str = "<color=gray>" + str + "</color>";
			}
			return str;
		}

		public bool connectsTo(Edge other) {
			return (start == other.start || start == other.end || end == other.start || end == other.end);
		}
		
		public void connect(Edge other) {
			// The merged edge keeps a flag only if both edges had it.
			if (indoors != other.indoors) {
				indoors = false;
			}
			if (isFullyIndoors != other.isFullyIndoors) {
				isFullyIndoors = false;
			}
			
			// Reversing puts the shared point at this edge's end. For example, [(0,1),(0,0)]
			// meeting [(0,1),(1,1)] becomes [(0,0),(0,1)], and then (1,1) is appended.
			if (start == other.start || start == other.end) {
				points.Reverse();
			}
			
			if (end == other.start) {
				for (int i = 1; i < other.pointCount; i++) {
					pathLength += 1;
					// When a chain closes into a loop, the point it already holds is skipped.
					if (!(dedupeEndpoint && points.Contains(other.points[i]))) {
						points.Add(other.points[i]);
					}
				}
				pointCount = points.Count;
			} else if (end == other.end) {
				// The two edges meet end to end, so the other edge is walked backwards, skipping
				// its shared last point.
				for (int i = other.pointCount - 2; i >= 0; i--) {
					pathLength += 1;
					if (!(dedupeEndpoint && points.Contains(other.points[i]))) {
						points.Add(other.points[i]);
					}
				}
				pointCount = points.Count;
			}
		}
		
		/// <summary>
		/// Treats the points as a closed loop. For i=1, 0 and -1 the indices wrap to the tail, for
		/// example i=0 tests last-but-one, last, first. The walk stops once fewer than 3 points
		/// remain.
		/// </summary>
		public void Optimize() {
			for (int i = pointCount-1; i >= -1; i--) {
				if (pointCount < 3) {
					break;
				}

				int indexer = 1;
				Vector2 c = points[i > -1 ? i   : pointCount - (indexer++)];
				Vector2 b = points[i >  0 ? i-1 : pointCount - (indexer++)];
				Vector2 a = points[i >  1 ? i-2 : pointCount - (indexer++)];
				
				// purpose:  get the area of the triangle formed by the three points
				double n = (c.x * (b.y - a.y)) +
						   (b.x * (a.y - c.y)) +
						   (a.x * (c.y - b.y));
				// Zero means the three points are collinear, as with (0,0),(0,1),(0,2), so the
				// middle one is dropped.
				if (n == 0) {
					points.Remove(b);
					pointCount -= 1;
				}
			}

			optimizedPointsArray = points.ToArray();

			bool isclockwise = isClockwise();
			// Edges that are indoors but not fully indoors end up counter-clockwise. Outdoor and
			// fully indoor edges end up clockwise, as isClockwise measures it.
			if ((indoors && !isFullyIndoors && isclockwise) || (!indoors && !isclockwise) || (isFullyIndoors && !isclockwise)) {
				System.Array.Reverse(optimizedPointsArray);
				points.Reverse();
			}
		}
		
		/// <summary>
		/// Summed (x2-x1)(y2+y1) over the loop; positive means clockwise with y up. The square
		/// (0,0),(0,1),(1,1),(1,0) sums to 2.
		/// </summary>
		private bool isClockwise() {
			float total = 0;
			for (int i = 0; i < pointCount; i++) {
				Vector2 p1 = points[i];
				Vector2 p2 = points[(i + 1) % pointCount];
				total += (p2.x - p1.x) * (p2.y + p1.y);
			}
			return total > 0;
		}
		
		#region Debug
		public void Display() {
			PathRenderer pr = Game.current.Map().GetComponent<PathRenderer>();
			pr.enabled = true;
			// Uses a random index in 0..999, so a repeated call usually adds a path but can
			// replace one.
			pr.SetPath(Random.Range(0, 1000), points, indoors ? "pink" : "default", 0.1f);
		}
		#endregion
	}
}
