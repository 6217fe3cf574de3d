/*
 * Divides the map into a fixed grid of regions, and each region at the deepest level serves as a
 * crowd sound emitter. Setup must run once on the root to build every level, because insert routes
 * agents into existing children and never creates them. Each frame the owner clears the tree,
 * inserts agents by position and calls setAllRTPC. That call creates a leaf's emitter the first
 * time the leaf holds an agent, then reports the leaf's agent count as Crowd_Size.
 * SetEmittersCrowdType chooses an indoor or outdoor crowd event for each leaf.
 */
using System.Collections.Generic;
using UnityEngine;

public class QuadTree {

	//### Generation & Depth
	public static int maxObjectsPerQuad = 8;

	public static int maxDepthLevel = 5;

	public static int minDepthLevel = 5;

	//### QuadTree
	public int level;

	public List<Agent.MovementManager> objects;

	public Rect bounds;

	public QuadTree[] nodes; 

	public bool nodesInUse;

	//### Sound
	private FlowFieldPathfinder pathfinder;

	public static bool DEBUG_QUADTREE = false;

	public Vector3 worldPosition = Vector3.zero;

	private GameObject QuadtreeEmitter;

	private bool has_posted = false;
	private Color debug_qt_color;

	private TMPro.TextMeshPro tmp;

	//### Public

	public QuadTree( int _level, Rect _bounds, FlowFieldPathfinder _pathfinder ) {
		level = _level;
		objects = new List<Agent.MovementManager>( maxObjectsPerQuad + 1 );
		bounds = _bounds;
		worldPosition.x = bounds.xMin + (bounds.xMax - bounds.xMin) * 0.5f;
		worldPosition.y = bounds.yMin + (bounds.yMax - bounds.yMin) * 0.5f;
		nodes = new QuadTree[4];
		pathfinder = _pathfinder;
	}
	
	/// <summary>
	/// Only nodes at maxDepthLevel carry sound. With the default depth of 5, that is 4^5 = 1024
	/// leaves, each 1/32 of the map's width and height.
	/// </summary>
	public bool isSoundEmitter { get { return level == maxDepthLevel; } }
	
	public void Setup() {
		if( level < maxDepthLevel ) {
			split();
			for( int i = 0; i < nodes.Length; ++i ) {
				nodes[i].Setup();
			}
		}
	}


	void split() {
		float subWidth = bounds.width / 2;
		float subHeight = bounds.height / 2;
		float x = bounds.xMin;
		float y = bounds.yMin;
		// Child order is 0 right-low, 1 left-low, 2 left-high, 3 right-high, matching the indices
		// getIndex returns.
		nodes[0] = new QuadTree( level + 1, new Rect( x + subWidth, y, subWidth, subHeight ), pathfinder );
		nodes[1] = new QuadTree( level + 1, new Rect( x, y, subWidth, subHeight ), pathfinder );
		nodes[2] = new QuadTree( level + 1, new Rect( x, y + subHeight, subWidth, subHeight ), pathfinder );
		nodes[3] = new QuadTree( level + 1, new Rect( x + subWidth, y + subHeight, subWidth, subHeight ), pathfinder );
	}

	public System.Collections.IEnumerator SetEmittersCrowdType() {
		// A random delay of up to two seconds spreads event posting across leaves. A leaf picks
		// the indoor event when more than half its tiles are indoors; inner nodes start this
		// coroutine on all four children.
		yield return new WaitForSeconds(Random.Range(0f, 2f));
		if (isSoundEmitter) {
			bool indoors = isMostlyIndoors ();
			if (indoors) {
				AkSoundEngine.PostEvent ("AMB_Passenger_Crowd_Int", QuadtreeEmitter);
			} else {
				AkSoundEngine.PostEvent ("AMB_Passenger_Crowd_Ext", QuadtreeEmitter);
			}
			has_posted = true;
		}
		if (level != maxDepthLevel) {
			Game.current.StartCoroutine (nodes [0].SetEmittersCrowdType ());
			Game.current.StartCoroutine (nodes [1].SetEmittersCrowdType ());
			Game.current.StartCoroutine (nodes [2].SetEmittersCrowdType ());
			Game.current.StartCoroutine (nodes [3].SetEmittersCrowdType ());
		}
	}

	public void setAllRTPC() {
		if( isSoundEmitter ) {
			if (!has_posted && objects.Count > 0) {
				SetupSoundEmitter ();
			} 
			if (has_posted) {	
				AkSoundEngine.SetRTPCValue ("Crowd_Size", objects.Count, QuadtreeEmitter);
				DebugInUse ();
			}

		}
		if (level != maxDepthLevel) {
			nodes [0].setAllRTPC ();
			nodes [1].setAllRTPC ();
			nodes [2].setAllRTPC ();
			nodes [3].setAllRTPC ();
		}
	}

	bool isMostlyIndoors () {
		List<Vector2> tiles = Util.RectToVector2 (bounds);
		int indoors = 0;
		foreach (Vector2 pos in tiles) {
			if (Game.current.Map ().IsProperty (Cell.Property.Indoors, pos))
				indoors++;
		}
		// This is a strict majority: a 4x4 area of 16 tiles needs at least 9 indoor tiles.
		return (indoors > tiles.Count * 0.5f);
	}


	public void SetupSoundEmitter () {
		has_posted = true;
		if (QuadtreeEmitter == null) {
			QuadtreeEmitter = new GameObject ();
			QuadtreeEmitter.name = "QuadTree Emitter [L" + level + "]";
			QuadtreeEmitter.transform.position = new Vector3 (worldPosition.x, worldPosition.y, -5);
			if (DEBUG_QUADTREE) {
				SpriteRenderer sr = QuadtreeEmitter.AddComponent<SpriteRenderer> ();
				sr.sprite = SpriteManager.Get ("UI_ClockDisplay");
				// make the label for the object count
				GameObject goo = new GameObject ();
				goo.transform.SetParent (QuadtreeEmitter.transform, false);
				goo.transform.localPosition = new Vector2 (0, 0);
				tmp = goo.AddComponent<TMPro.TextMeshPro> ();
				tmp.rectTransform.sizeDelta = new Vector2 (1, 1);
				// set rendering layer
				tmp.GetComponent<MeshRenderer> ().sortingLayerName = "UI";
				tmp.fontSize = 6;
			}
			QuadtreeEmitter.AddComponent<AkGameObj> ();
		}

		Game.current.StartCoroutine (SetEmittersCrowdType());
	}

	private void DebugInUse () {
		if (isSoundEmitter && DEBUG_QUADTREE) {
			if (objects.Count > 1) {
				// The tint goes from white toward red by count/10, so ten or more agents show full
				// red.
				debug_qt_color = Color.Lerp (Color.white, Color.red, (objects.Count / 10f));
				QuadtreeEmitter.GetComponent<SpriteRenderer> ().color = debug_qt_color;
			} else {
				QuadtreeEmitter.GetComponent<SpriteRenderer> ().color = Color.white;
			}
			tmp.text = objects.Count.ToString();
		}
	}


	public void clear() { objects.Clear(); if( nodesInUse ) { for( int i = 0; i < nodes.Length; ++i ) { nodes[i].clear(); }} nodesInUse = false; }
	int getIndex( Agent.MovementManager _agent ) {
		int index = -1;
		float xMidpoint = bounds.xMin + bounds.width / 2;
		float yMidpoint = bounds.yMin + bounds.height / 2;
		
		// Points exactly on a midpoint go to the lower-right side of the split (index 3, 2 or 0),
		// since those tests use >=.
		bool topHalf = _agent.gameObject.transform.position.y < yMidpoint;
		bool bottomHalf = _agent.gameObject.transform.position.y >= yMidpoint;
		
		//Put in which quad this node should be placed in (or -1 for none)
		if( _agent.gameObject.transform.position.x < xMidpoint ) {
			if( topHalf ) {
				index = 1;
			} else if( bottomHalf ) {
				index = 2;
			}
		} else if( _agent.gameObject.transform.position.x >= xMidpoint ) {
			if( topHalf ) {
				index = 0;
			} else if( bottomHalf ) {
				index = 3;
			}
		}
		return index;
	}
	
	public void insert( Agent.MovementManager _agent ) {
		// Is there a child there? Go that direction
		if( nodesInUse ) {
			int index = getIndex(_agent);
			if(index != -1) {
				nodes[index].insert(_agent);
				return;
			}
		}

		//- Add the object to this node directly
		objects.Add(_agent);

		//- Check if we have to subdivide
		if (objects.Count > maxObjectsPerQuad || level < minDepthLevel) {
			if (level < maxDepthLevel) {
				nodesInUse = true;
				int i = 0;
				while (i < objects.Count) {		
					Agent.MovementManager a = objects [i];
					int index = getIndex (a);
					if (index != -1) {
						nodes [index].insert (a);
						// Removing the current agent shifts the next one into index i, so i
						// advances only when an agent stays here.
						objects.Remove (a);
					} else {
						i++;
					}
				}
			}
		}
	}
	
}
