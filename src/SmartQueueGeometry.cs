/*
 * Holds the drawn tile path of one smart queue and turns it into standing positions for agents.
 * Tiles are added or removed only at the tail. Each change updates the set of integer tile ids
 * used for lookup, the map's walk cost, and the Node list, which gives every tile three jittered
 * subpositions rotated to face the front of the line. Update redraws the line and the per-tile
 * sprites only when the path is marked dirty. The component creates its queue in Awake, registers
 * for assignment and functional checks in Start, and adds its queue to a SmartObject's manager
 * when assigned to it.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System;
using Newtonsoft.Json.Linq;

[System.Serializable]
public class SmartQueueGeometry : MonoBehaviour, IAssignable, IJsonSaveable, IFunctionalObject {

	public const int LAYER = 3; // draw it like game geometry like chairs and decor
	private bool dirty = true;
	private bool visible = true;
	public LinkedList<Vector2> path = new LinkedList<Vector2>(); // since this is going to serialized, only inspect this variable for pathfinding mostly 
	private List<int> ids = new List<int>(); // this probably shouldn't be serialized however
	[HideInInspector]
	public PathRenderer renderer;
	private Game _game;
	private SmartQueue _queue;
	public static bool DEBUG_SHOW_SUBNODES = false;

	[NonSerialized]
	public AdhocQueueGeometry adhocGeometry;

	/* Represents a single game tile of this smart queue geometry line. A node may have three subnodes each with their own real positions.
	 * A node will also handle path facing orientation.
	 */ 
	public class Node {
		public const int SUBNODES = 3;
		public Vector2 gamePosition;
		public List<Vector3> realPositions;
		public Vector2? forward = null; // denotes the node in front or behind this node. Null if there is no forward facing node.
									    // The "forward" node is the closest node which is adjacent to this node AND represents the path that this node flows towards.

		public Node(LinkedListNode<Vector2> node) { // node <= prev <- next
			this.realPositions = new List<Vector3>();
			this.gamePosition = node.Value;
			Vector3 position = Game.current.GameToWorldCoords(node.Value, 0f);
			float ranMin = -0.1f;
			float ranMax = 0.1f;
			// Subnode offsets lie inside the tile, and each axis is jittered by a value between
			// -0.1 and 0.1, so agents sharing a tile do not stand on a strict grid.
			realPositions.Add (position + new Vector3 (0.45f + Util.RandomRange (ranMin, ranMax), 0.90f + Util.RandomRange (ranMin, ranMax), 0));
			realPositions.Add (position + new Vector3 (0.30f + Util.RandomRange (ranMin, ranMax), 0.35f + Util.RandomRange (ranMin, ranMax), 0));
			realPositions.Add (position + new Vector3 (0.70f + Util.RandomRange (ranMin, ranMax), 0.15f + Util.RandomRange (ranMin, ranMax), 0));
			Nullable<Vector2> previous = null;
			if (node.Previous != null) {
				previous = node.Previous.Value;
			} else if (node.Next != null) {
				previous = node.Value + (node.Value - node.Next.Value); // extrapolate if we are the head
			}
			// build distortion based on forward
			if (previous.HasValue) {
				// forward is the previous tile minus this one, so it points toward the front of
				// the line. Any value that is not up, down or left, including a non-adjacent step,
				// falls through to 270 degrees.
				forward = previous + (new Vector2(node.Value.x, node.Value.y) * -1);
				Vector3 direction = new Vector3();
				if (forward == Vector2.up) {
					// no rotation
				} else if (forward == Vector2.down) {
					direction = new Vector3(0, 0, 180);
				} else if (forward == Vector2.left) {
					direction = new Vector3(0, 0, 90);
				} else {
					direction = new Vector3(0, 0, 270);
				}
				for (int i = 0; i < realPositions.Count; i++) {
					// Each subnode is rotated about the tile centre.
					realPositions[i] = Util.RotatePointAroundPivot(realPositions[i], gamePosition + 0.5f*Vector2.one, direction);
				}
			}
			for (int i = 0; i < realPositions.Count; i++) {
				realPositions[i] = Snap.To(new Vector3(1.34f, 1, 1), realPositions[i]);
			}
			if (DEBUG_SHOW_SUBNODES) {
				for (int i = 0; i < Node.SUBNODES; i++) {
					GameObject label = Util.Create3D("ZoneText", new Vector3(0, 0, -0.1f), Game.Instance().gameObject);
					label.GetComponent<TextMesh>().anchor = TextAnchor.MiddleLeft;
					label.GetComponent<TextMesh>().color = Color.white;
					label.GetComponent<TextMesh>().fontSize = 11;
					label.GetComponent<Renderer>().sortingLayerName = "Atmosphere";
					label.transform.position = realPositions[i];
					label.GetComponent<TextMesh>().text = (i+1).ToString();
				}
			}
		}

		public Vector3 GetRealPosition (int subnodeIndex = 0) {
			return realPositions [subnodeIndex];
		}
	}
	private Dictionary<Vector2, GameObject> view = new Dictionary<Vector2, GameObject>(); // keey track of the queue sprites representing this queue geo
	public List<Node> nodes = new List<Node> (); // rebuilt everytime path changes

	public SmartQueue queue {
		get {
			return _queue;
		}
		set {
			_queue = value;
		}
	}
	
	public Vector2 endpoint {
		get {
			return path.Last.Value;
		}
	}

	public Vector2 bumpedEndpoint {
		get {
			if (path.Count > 1) {
				// Extends one tile past the tail in the line's direction and uses it only if
				// walkable: tail (3,2) after (3,3) gives (3,1). Otherwise the tail itself is
				// returned.
				Vector2 bumpedEnd = path.Last.Value + (path.Last.Value - path.Last.Previous.Value);
				if (Game.current.Map().IsProperty(Cell.Property.Walkable, bumpedEnd)) {
					return bumpedEnd;
				}
			}
			return path.Last.Value;
		}
	}

	private class SmartQueueGeometryData {
		public LinkedList<Vector2> path;
		public bool visible;
		public SmartQueue _queue;
	}

	public object GetData (object obj = null) {
		SmartQueueGeometryData data = new SmartQueueGeometryData ();
		data.path = path;
		data.visible = visible;
		data._queue = this._queue;
		return data;
	}

	public void ReturnData (object obj) {
		SmartQueueGeometryData data = obj as SmartQueueGeometryData;
		this.path = data.path;
		this.visible = data.visible;
		this._queue = data._queue;
		// Restoring re-registers the geometry with the game and rebuilds ids and nodes from the
		// loaded path; dirty makes the next Update redraw it.
		this.dirty = true;
		Game.current.smartQueueGeometry.Add (this);
		this.ids = new List<int> ();
		foreach (var step in path) {
			ids.Add (nodeID (step));
		}
		this.BuildNodes ();
	}

	public void OnAssignment (IAssignable other, bool created) {
		// Creating the assignment adds this queue to the SmartObject's manager, and removing it
		// takes the queue out. Other assignable types are ignored.
		if (other is SmartObject) {
			if (created) {
				(other as SmartObject).manager.AddQueue (this._queue);
			} else {
				(other as SmartObject).manager.RemoveQueue (this._queue);
			}
		}
	}

	public List<Type> AssignableTo () {
		var l = new List<Type> ();
		l.Add (typeof(SmartObject));
		return l;
	}

	GameObject IAssignable.gameObject {
		get {
			return base.gameObject;
		}
	}

	GameObject IJsonSaveable.gameObject {
		get {
			return base.gameObject;
		}
	}

	GameObject IFunctionalObject.gameObject {
		get {
			return base.gameObject;
		}
	}

	public string Name {
		get {
			switch (this.queue.type) {
			case SmartQueue.Type.FirstClass:
				return "Queue";
			default:
				return "Queue";
			}
		}
	}

	public List<string> FunctionalErrors { get; set; }

	public bool IsFunctional (bool realtime = false) {
		// Results are cached in FunctionalErrors; only a realtime call, or the first call,
		// recomputes them.
		if (!realtime && FunctionalErrors != null) {
			return FunctionalErrors.Count == 0;
		}
		FunctionalErrors = new List<string> ();
		bool endSecure = Game.current.Map().IsProperty(Cell.Property.Secure, path.Last.Value);
		bool startSecure = Game.current.Map().IsProperty(Cell.Property.Secure, path.First.Value);
		// The loop breaks on the first error, so at most one message is recorded. An IDCheckStand
		// only checks the end: a secure end must lie in a Security zone. Any other parent needs
		// both ends to match its own secure state.
		foreach (SmartQueueManager manager in SmartQueueManager.All(queue)) {
			if (manager.parent is IDCheckStand) {
				if (endSecure) {
					Zone zone = Zone.FindAt(path.Last.Value);
					if (zone == null || zone.type != Zone.ZoneType.Security) {
						FunctionalErrors.Add("入口必须在安全区或非安全区域。");
						break;
					}
				}
			} else {
				bool parentSecure = manager.parent.InSecureArea();
				if (endSecure != parentSecure || startSecure != parentSecure) {
					FunctionalErrors.Add("无法通过安全区。");
					break;
				}
			}
		}
		return FunctionalErrors.Count == 0;
	}

	public List<Vector2> CoveredGameTiles () {
		List<Vector2> tiles = new List<Vector2> ();
		LinkedListNode<Vector2> node = path.First;
		while (node != null) {
			tiles.Add (node.Value);
			node = node.Next;
		}
		return tiles;
	}

	private void Awake() {
		_game = Game.Instance();
		// Every geometry gets its own queue, typed Any and linked back to this component.
		_queue = new SmartQueue(type: SmartQueue.Type.Any);
		_queue.geometry = this;
		this.adhocGeometry = new AdhocQueueGeometry(this);
	}

	/* Start is called once before Update, and only after Awake. At this point, all attributes will have been
	 * set, either from JSON settings or hard-coded ones (the defaults).
	 */
	private void Start () {
		renderer = gameObject.GetComponent<PathRenderer> ();		
		BuildNodes ();
		FunctionalObjectManager.Register (this);
		Game.current.assignments.Register (this);
	}
	
	void OnDestroy() {
		if (Game.isQuitting) {
			return;
		}
		foreach (KeyValuePair<Vector2, GameObject> pair in view) {
			Destroy (pair.Value);
		}
		Game.current.assignments.RemoveAllAssignments (this);
		Game.current.assignments.Deregister (this);
		FunctionalObjectManager.UnRegister (this);
	}
	
	public bool AdjacentToEnd(Vector2 position) {
		if (path.Count > 0) {
			// Only a tile exactly one unit from the tail counts, so diagonal tiles, about 1.41
			// away, are rejected.
			return Vector2.Distance (position, path.Last.Value) == 1;
		}
		return true; // if no path then we're allowed to edit it
	}
	
	public bool StartsWith(Vector2 position) {
		if (path.Count > 0) {
			return path.First.Value == position;
		}
		return false;
	}
	
	public bool EndsWith(Vector2 position) {
		if (path.Count > 0) {
			return path.Last.Value == position;
		}
		return false;
	}
	
	public bool Contains(Vector2 position) {
		return (ids.Contains(nodeID(position)));
	}
	
	public bool NoOtherQueue(Vector2 position) {
		// This geometry is included in the scan, but AddNode has already rejected tiles it
		// contains, so any match belongs to another queue.
		if (FindAllGeometry().Length == 1) {
			return true;
		}
		foreach (SmartQueueGeometry geometry in FindAllGeometry()) {
			if (geometry.Contains(position)) { // we know this isn't the same object
				return false;
			}
		}
		
		return true;
	}

	public List<Vector2> ReversePath() {
		List<Vector2> reversedPath = new List<Vector2>();
		LinkedListNode<Vector2> pathNode = this._queue.geometry.path.Last;
		while (pathNode != null) {
			reversedPath.Add(pathNode.Value);
			pathNode = pathNode.Previous;
		}
		return reversedPath;
	}
	
	public bool RemoveNode(Vector2 position) {
		// Only the tail can be removed; the -15 undoes the cost that AddNode added.
		if (EndsWith(position)) {
			ids.Remove(nodeID(position));
			path.RemoveLast();
			RemoveSprite(position);
			Game.current.Map().ChangeCost(position, Cell.Property.Walkable, -15);

			// Removing the last tile destroys the component and takes its queue out of every
			// manager. The managers are copied first, so RemoveQueue runs outside the enumeration.
			if (path.Count == 0) {
				Game.current.smartQueueGeometry.Remove(this);
				Destroy(gameObject);

				List<SmartQueueManager> managers = new List<SmartQueueManager>(SmartQueueManager.All(this._queue));

				foreach(SmartQueueManager manager in managers) {
					manager.RemoveQueue(this._queue);
				}
			} else {
				dirty = true;
				if (adhocGeometry != null) {
					adhocGeometry.dirty = true;
				}
				this.BuildNodes();
			}
			return true;
		}
		return false;
	}
	
	public bool AddNode(Vector2 position) {
		// A tile is accepted only if it is new, one step from the tail (or the path is empty) and
		// not in any other queue.
		if (!Contains(position) && AdjacentToEnd(position) && NoOtherQueue(position)) {
			ids.Add(nodeID(position));
			path.AddLast(position);
			dirty = true;
			if (adhocGeometry != null) {
				adhocGeometry.dirty = true;
			}
			this.BuildNodes();
			Game.current.Map().ChangeCost(position, Cell.Property.Walkable, 15);
			return true;
		}
		return false;
	}
	
	public void SetVisible(bool visible) {
		this.visible = visible;
		foreach (Renderer r in GetComponentsInChildren<MeshRenderer>(true)) {
			r.enabled = visible;
		}
		foreach (Renderer r in GetComponentsInChildren<LineRenderer>(true)) {
			r.enabled = visible;
		}
	}
	
	public void SetPath(LinkedList<Vector2> newPath) {
		// Only the ids and the path are replaced here; nodes and sprites are not rebuilt.
		ids.Clear();
		foreach (Vector2 cell in newPath) {
			ids.Add(nodeID(cell));
		}
		path = newPath;
	}

	public void Redraw() {
		this.dirty = true;
	}
	
	void Update () {
		if (dirty) {
			// With an empty path nothing is drawn, but visibility is still reapplied.
			if (path.Count > 0) {
				List<Vector3> gizmoPath = new List<Vector3>();
				foreach (Vector2 pos in path) {
					gizmoPath.Add(_game.GameToWorldCoords(pos, 0.5f));
				}
				renderer.RemoveAllPaths();
				renderer.SetPath(0, gizmoPath, NodeColor(), 0.1f);
				LinkedListNode<Vector2> node = path.First;
				while (node != null) {
					SetTileGraphic(node);
					node = node.Next;
				}
			}
			SetVisible(visible);
			dirty = false;
		}
	}
	
	private string NodeColor() {
		if (_queue.type == SmartQueue.Type.FirstClass) {
			return "blue";
		} else if (_queue.type == SmartQueue.Type.Coach) {
			return "green";
		} else {
			return "default";
		}
	}
	
	private int nodeID(Vector2 cell) {
		// Packs a tile into one int, row by row: with size_x 100, tile (3,2) gives 203.
		return (int)(cell.x + cell.y*_game.size_x);
	}
	
	private void SetTileGraphic(LinkedListNode<Vector2> node) {
		int spriteType;
		int rotation;
		
		// Sprite 0 is the straight or single-tile piece and sprite 1 the corner. A corner's
		// rotation depends on where its neighbours' midpoint lies. For example, pre (4,5), tile
		// (5,5) and post (5,6) give midpoint (4.5,5.5), which is left of and above the tile, so
		// the rotation is 0.
		if (node.Previous == null && node.Next == null) {
			spriteType = 0;
			rotation = 0;
		} else {
			LinkedListNode<Vector2> xPre = node.Previous;
			LinkedListNode<Vector2> xPost = node.Next;
			spriteType = IsCorner(xPre, node, xPost) ? 1 : 0;
			rotation = 0;
			
			if (IsCorner(xPre, node, xPost)) {
				Vector2 midPoint = new Vector2((xPre.Value.x+xPost.Value.x)/2, (xPre.Value.y+xPost.Value.y)/2);
				if (midPoint.x < node.Value.x && midPoint.y > node.Value.y) {	
					rotation = 0;
				} else if (midPoint.x > node.Value.x && midPoint.y > node.Value.y) {
					rotation = 270;
				} else if (midPoint.x > node.Value.x && midPoint.y < node.Value.y) {
					rotation = 180;
				} else {
					rotation = 90;
				}
				
			} else if (IsHorizontal(xPre, node, xPost)) {
				// Horizontal straight runs turn the straight piece 90 degrees; vertical runs keep
				// 0.
				rotation = 90;
			}

		}
		
		CreateSprite(node.Value, "queue2_" + spriteType, rotation);
	}
	
	private void RemoveSprite(Vector2 position) {	
		if (view.ContainsKey(position)) {
			Destroy(view[position]);
			view.Remove(position);
		}
	}
	
	private void CreateSprite(Vector2 position, string name, int rotation) {
		GameObject gameObject;
		
		// An existing sprite for the tile is reused, and its image is swapped only when the name
		// differs. A new sprite is scaled so its bounds fill one tile, and it is centred on that
		// tile.
		if (view.ContainsKey(position)) {
			gameObject = (GameObject)view[position];
			SpriteRenderer r = gameObject.GetComponent<SpriteRenderer>();
			if (r.sprite.name != name) {
				r.sprite = SpriteManager.Get(name);
			}
		} else {
			gameObject = new GameObject();
			gameObject.name = "Sprite " + (int)position.x + "," + (int)position.y;
			gameObject.transform.parent = this.transform;
			
			SpriteRenderer renderer = gameObject.AddComponent<SpriteRenderer>();
			renderer.sprite = SpriteManager.Get(name);
			renderer.sortingOrder = 999;
			float w = 1f * Game.current.tileSize / renderer.bounds.size.x;
			float h = 1f * Game.current.tileSize / renderer.bounds.size.y;
			gameObject.transform.localScale = new Vector3(w, h, 1f);
			gameObject.transform.position = position + new Vector2(0.5f, 0.5f);
			view[position] = gameObject;
		}
		
		gameObject.transform.eulerAngles = new Vector3(0, 0, rotation);
	}
	
	private bool IsCorner (LinkedListNode<Vector2> a, LinkedListNode<Vector2> b, LinkedListNode<Vector2> c) {
		// A tile without both neighbours cannot be a corner. Otherwise it is one unless all three
		// tiles share x or all three share y.
		if (a == null || c == null) {
			return false;
		}
		return !((a.Value.x == b.Value.x && b.Value.x == c.Value.x) || (a.Value.y == b.Value.y && b.Value.y == c.Value.y));
	}
	
	private bool IsHorizontal (LinkedListNode<Vector2> a, LinkedListNode<Vector2> b, LinkedListNode<Vector2> c) {
		// For the head, the next tile decides; otherwise the previous tile does. The single-tile
		// case never gets here because SetTileGraphic handles it first.
		if (a == null) {
			// implies head
			return b.Value.y == c.Value.y;
		} else {
			// implies mid or tail
			return a.Value.y == b.Value.y;
		}
	}
	
	private SmartQueueGeometry[] FindAllGeometry () {
		return FindObjectsOfType<SmartQueueGeometry> ();
	}

	/**
	 * Builds this.nodes from path. The two components are kept separate so that _path can be filled
	 * with pathfinding related data.
	 */ 
	private void BuildNodes () {
		// A fresh list is always assigned, so nodes match the current path even when the path is
		// empty.
		this.nodes = new List<Node> ();
		if (this.path.Count > 0) {
			var node = this.path.First;
			while (node != null) {
				this.nodes.Add(new Node(node));
				node = node.Next;
			}
		}
	}
	
	private void OnDrawGizmos() {
		Gizmos.color = Color.red;
		foreach (Node n in this.nodes) {
			foreach (Vector3 pos in n.realPositions) {
				Gizmos.DrawSphere (pos, 0.15f);
			}
		}
	}

	/** Given the positionInLine, determine the index of the subnode covering it */
	public int GetSubnodeIndex (int positionInLine = 0) {
		// Positions come three per node: with three nodes, position 7 maps to subnode 1 of node 2.
		// Positions past the last slot, such as 10, use subnode 2. Position 9 gives subnode 0,
		// while GetNodeIndex clamps it to node 2.
		if (positionInLine > Node.SUBNODES * this.nodes.Count) {
			return 2;
		}
		return positionInLine % Node.SUBNODES;
	}

	/** Given the positionInLine, determine the index of the node covering it */
	public int GetNodeIndex (int positionInLine = 0) {
		return Mathf.Min(this.nodes.Count-1, positionInLine / Node.SUBNODES);
	}

	/** Returns the Node which coveres the positionInLine (3 positions per Node in default configuration) */
	public Node GetNode (int positionInLine = 0) {
		return this.nodes [GetNodeIndex(positionInLine)];
	}

	public Node GetNode (Vector2 gamePosition) {
		// A tile not on the path falls back to the last node.
		foreach (var node in this.nodes) {
			if (node.gamePosition == gamePosition) {
				return node;
			}
		}
		return this.nodes [this.nodes.Count-1];
	}
}
