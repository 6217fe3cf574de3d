/*
 * Keeps a pathfinding graph of Node objects built from the game's road nodes. The graph is indexed
 * both by road object (graph) and by each game tile a road covers (grid). Add, Remove and
 * Invalidate only flag the graph as stale, and the rebuild happens lazily inside InitializeGraph.
 * That rebuild first recreates every node and only then links forward neighbours, so neighbour
 * lookups find their targets. Every InitializeGraph call, stale or not, also restores node
 * positions, destroys disposable debug lines and purges expired reservations.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CooperativeAstar {
    public class Map {
        public static int curNodeID = 0;
        public static bool SHOW_EDGES = false;
        public static bool SHOW_RAMP_CLEARANCE = false;
        public static bool SHOW_NODE_NUMBERS = false;
        public static List<GameObject> NODE_NUMBERS = new List<GameObject>();
        /// <summary>
        /// Resolved through Game.current on every access, so it follows whichever game is current
        /// rather than holding its own reference.
        /// </summary>
        public static Map instance { get { return Game.current.astarMap; } }

        /// <summary>
        /// Keyed by the RoadNode object, with one Node per road.
        /// </summary>
        public Dictionary<object, Node> graph = new Dictionary<object, Node>();
        /// <summary>
        /// Several tiles can map to the same Node, since a road registers its node on every tile it
        /// covers.
        /// </summary>
        public Dictionary<Vector2, Node> grid = new Dictionary<Vector2, Node>();
        public int longestCorridor;
        public int Size { get { return graph.Count; } }
        /// <summary>
        /// A road node covering any tile listed here is disabled when the graph is rebuilt.
        /// </summary>
        private List<Vector2> blockedAreas = new List<Vector2>();
        /// <summary>
        /// Starts true so the first InitializeGraph call always builds the graph.
        /// </summary>
        private bool graphInvalidated = true;

        /// <summary>
        /// Draws a debug line from p1 to p2 that fades from colour a (default green) to b (default
        /// white) and narrows from 0.15 to 0.01 wide, at z -0.01 so it sits just in front of z 0.
        /// Disposable lines are destroyed at the next InitializeGraph call.
        /// </summary>
        public static void draw(Vector2 p1, Vector2 p2, Color? a=null, Color? b=null, bool disposable=false) {
            a = a ?? Color.green;
            b = b ?? Color.white;
            GameObject go = new GameObject();
            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.material = new Material(Shader.Find("Particles/Additive"));
            lr.sortingLayerName = "Atmosphere";
            lr.startWidth = 0.15f;
            lr.endWidth = 0.01f;
            lr.startColor = a.Value;
            lr.endColor = b.Value;
            lr.numPositions = 2;
            lr.SetPosition(0, new Vector3(p1.x, p1.y, -0.01f));
            lr.SetPosition(1, new Vector3(p2.x, p2.y, -0.01f));
            if (disposable)
                disposable_gos.Add(go);
        }

        private static List<GameObject> disposable_gos = new List<GameObject>();

        /// <summary>
        /// Runs on every InitializeGraph call, even while the graph is still valid, so node
        /// positions return to their defaults and disposable lines are cleared each time.
        /// </summary>
        private void ResetNodeEphemeralData() {
            foreach (KeyValuePair<object, Node> kv in graph) {
                kv.Value.position = kv.Value.defaultPosition;
            }
            foreach (GameObject obj in disposable_gos) {
                UnityEngine.Object.Destroy(obj);
            }
            disposable_gos.Clear();
        }

        /// <summary>
        /// Give this a position, it returns the most relevant Node it can find at that position.
        /// Used when we depart a vehicle
        /// </summary>
        /// <param name="position"></param>
        /// <returns></returns>
        public Node FindNodeNearPosition(Vector2 position, float threshold=float.NegativeInfinity) {
            return FindNodeNearPositions(new List<Vector2>{position}, threshold);
        }
        /// <summary>
        /// Scans every grid tile linearly, measuring from the tile key to each given position. Keys
        /// are used directly with no world-to-game conversion, so positions must be in the grid's
        /// tile coordinates. Disabled nodes are skipped. The first tile closer than threshold
        /// returns at once; with the default negative-infinity threshold no early exit can happen,
        /// and the nearest tile's node wins. Returns null when no enabled node exists.
        /// </summary>
        public Node FindNodeNearPositions(List<Vector2> positions, float threshold=float.NegativeInfinity) {
            Node bestNode = null;
            float bestDistance = float.PositiveInfinity;
            foreach (var kv in grid) {
                var gridpos = kv.Key;
                Node node = kv.Value;
                if (!node.enabled) continue;
                foreach (var position in positions) {
                    float dist = Vector2.Distance(gridpos, position);
                    if (dist < bestDistance) {
                        bestNode = node;
                        bestDistance = dist;
                        if (dist < threshold)
                            return bestNode;
                    }
                }
            }
            return bestNode;
        }

        /// <summary>
        /// Find Node whose tile contains position
        /// </summary>
        /// <param name="position">World coordinates</param>
        /// <param name="includeDisabled"></param>
        /// <returns></returns>
        public Node FindNodeAtPosition(Vector2 position, bool includeDisabled=false) {
            // Converts world to game coordinates first, unlike FindNodeNearPositions.
            var gameCoords = Game.current.WorldToGameCoords(position);
            var rn = RoadNode.At(gameCoords);
            var node = GetNode(rn, includeDisabled);
            return node != null && (node.enabled || includeDisabled) ? node : null;
        }

        public Node FindNodeByID(int id) {
            foreach (var kv in graph) {
                if (kv.Value.id == id)
                    return kv.Value;
            }
            return null;
        }

        /// <summary>
        /// Returns null for a null key, an unknown key, or a disabled node unless includeDisabled
        /// is set.
        /// </summary>
        public Node GetNode(object what, bool includeDisabled=false) {
            return what != null && graph.ContainsKey(what) && (graph[what].enabled || includeDisabled) ? graph[what] : null;
        }

        /**
         * Only re-initialize the graph if the graph is invalid
         * Does not build edges between road and ramp nodes;
         * that is controlled by the property graph's reachability
         */
        public void InitializeGraph() {
            // Done before the validity check so it happens on every call.
            ResetNodeEphemeralData();
            ReservationTable.instance.PurgeExpired();
            // A valid graph is kept as is; only Invalidate, reached through Add and Remove, forces
            // the rebuild below.
            if (!graphInvalidated) return;
            var st = Time.realtimeSinceStartup;
            var neighborCount = 0;

            curNodeID = 0;
            graph.Clear();
            grid.Clear();
            
            foreach (var road in Game.current.RoadNodes_All)
                _AddRoad(road);
            // Labels are recreated only on a rebuild, with the old ones destroyed first, so each
            // node gets one label in front of its bounds centre.
            if (SHOW_NODE_NUMBERS) {
                foreach (GameObject go in NODE_NUMBERS) {
                    GameObject.Destroy(go);
                }
                NODE_NUMBERS.Clear();
                foreach (KeyValuePair<object, Node> kv in graph) {
                    GameObject go = Util.Create3D("ZoneText", new Vector3(0, 0, -0.1f), Game.Instance().gameObject);
                    go.GetComponent<TextMesh>().anchor = TextAnchor.MiddleLeft;
                    go.GetComponent<TextMesh>().color = Color.white;
                    go.GetComponent<TextMesh>().fontSize = 14;
                    go.GetComponent<Renderer>().sortingLayerName = "Atmosphere";
                    go.transform.position = kv.Value.bounds.center + new Vector3(0, 0, -1);
                    go.GetComponent<TextMesh>().text = "#" + kv.Value.id;
                    NODE_NUMBERS.Add(go.gameObject);
                }
            }
            // All nodes must exist before this pass, because SetNeighbors looks up each forward
            // neighbour's Node in graph.
            foreach (var road in Game.current.RoadNodes_All) {
                neighborCount += SetNeighbors(road);
            }

            graphInvalidated = false;
            // Cleared, and ResumableAstar searches flagged, after the rebuild so cached results
            // tied to replaced Node objects are not reused.
            Agent.VehicleMovement.cached_DiagonAdjacents.Clear();
            foreach (var resumableAstar in Resources.FindObjectsOfTypeAll<ResumableAstar>())
                resumableAstar.Invalidated = true;
        }

        private int CalculateLongestCorridor() {
            int longest = 0;
            foreach(var kv in graph) {
                longest = Mathf.Max(longest, LongestCorridor(kv.Value));
            }
            return longest;
        }

        /// <summary>
        /// Counts a chain of taxi nodes that each have exactly two neighbours, recursing into both
        /// sides, and the visited flag stops a node being counted twice. Example: taxi nodes A-B-C
        /// in a line, each with two neighbours, give 3 when started from B. A node failing the test
        /// is marked visited but adds 0, ending the chain there.
        /// </summary>
        private int LongestCorridor(Node node) {
            int length = 0;
            if (!node.visited) {
                node.visited = true;
                if (node.isTaxi && node.neighbors.Count == 2) {
                    length += 1;
                    foreach (Node neighbor in node.neighbors) {
                        length += LongestCorridor(neighbor);
                    }
                }
            }
            return length;
        }

        /// <summary>
        /// Links the node at rampPosition with the node on each of the four orthogonally adjacent
        /// tiles and sums what AddNeighborPair reports. Returns 0 when no node sits at
        /// rampPosition.
        /// </summary>
        public int SetNeighbors(Vector2 rampPosition) {
            Node self;
            grid.TryGetValue(rampPosition, out self);
            int neighborCount = 0;
            // Add neighbors if there are roads around.
            foreach (Vector2 dx in new []{Vector2.up, Vector2.down, Vector2.right, Vector2.left}) {
                Node other;
                if (self != null && grid.TryGetValue(rampPosition + dx, out other) && other != null) {
                    neighborCount += self.AddNeighborPair(other);
                }
            }
            return neighborCount;
        }
        public int SetNeighbors(RoadNode roadNode) {
            // includeDisabled is true so disabled nodes still get their links; the enabled state
            // is checked at lookup time instead.
            Node self = GetNode(roadNode, true);
            int neighborCount = 0;
            foreach (var neighbor in roadNode.forwardNeighbors) {
                neighborCount += self.AddNeighbor(GetNode(neighbor, true));
            }
            return neighborCount;
        }

        /// <summary>
        /// Runways also invalidate the graph, though the rebuild creates nodes only from
        /// RoadNodes_All.
        /// </summary>
        public void Add(object what) {
            if (what is RoadNode || what is Runway) {
                Invalidate();
            }
        }

        private void _AddRoad(RoadNode road) {
            // A blocked tile disables the whole node, not just that tile. A tile shared by two
            // roads ends up pointing at whichever road was added last.
            Node newNode = new Node(road), node;
            graph[road] = newNode;
            node = newNode;
            foreach (var gameTile in road.CoveredGameTiles()) {
                grid[gameTile] = node;
                if (blockedAreas.Contains(gameTile))
                    node.enabled = false;
            }
        }

        private void _RemoveRoad(RoadNode road) {
            graph[road] = null;
            foreach (var gameTile in road.CoveredGameTiles()) {
                grid.Remove(gameTile);
            }
        }

        public void Remove(object what) {
            if (what is RoadNode) {
                Invalidate();
            }
        }

        public void Invalidate() {
            this.graphInvalidated = true;
        }
    }
}
