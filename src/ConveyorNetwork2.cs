/*
 * Tracks underground conveyor cells on the game grid as connected subgraphs and keeps per-cell
 * lookup maps, a walkability grid, capacity and reservation counters, and debug flow arrows in
 * step with them. Drawing is a two-step process: validateDrawCommand fills the merge lists and
 * rejects 2x2 blocks and endpoint mixes that MergeStateValidation refuses, and ActuallyDraw then
 * applies those lists. RemoveVectors deletes cells and splits each affected subgraph again with
 * FindFragments, and LoadVectors rebuilds everything from a saved list. Subgraph indices in
 * subgraphMask are positions in the subgraphs list, so every removal renumbers the later ones.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

public class ConveyorNetwork2
{

	/// <summary>
	/// A set of conveyor cells found as one piece by FindFragments, with the endpoints that sit on
	/// those cells. connectionMask counts those endpoints by their typeIndex.
	/// </summary>
	public class Subgraph
	{
		/// <summary>
		/// When true, ComputeFlow rebuilds this subgraph's flowMask entries on its next call. New
		/// subgraphs start dirty.
		/// </summary>
		public bool dirtyFlow = true;

		public List<Vector2> vectors = new List<Vector2>();
		/// <summary>
		/// Four counters indexed by endpoint typeIndex, so every typeIndex must be 0 to 3. Each
		/// attached endpoint is counted once.
		/// </summary>
		public int[] connectionMask = new int[4];

		public List<NetworkAttachable.Endpoint> connectedEndpoints = new List<NetworkAttachable.Endpoint> ();

		/// <summary>
		/// True when at least one endpoint has type 0 or 2 and at least one has type 1 or 3. For
		/// example, mask {1,0,0,1} gives true and {2,0,1,0} gives false.
		/// </summary>
		public bool isLegitHookedUp {
			get {
				return (connectionMask [0] + connectionMask [2] > 0) && (connectionMask [1] + connectionMask [3] > 0);
			}
		}

		public string maskString {
			get {
				return "{" + connectionMask [0] + ", " + connectionMask [1] + ", " + connectionMask [2] + ", " + connectionMask [3] + "}";
			}
		}

		/// <summary>
		/// Skips endpoints already listed, so connectionMask never counts the same endpoint twice.
		/// Each new endpoint's graph is pointed at this subgraph.
		/// </summary>
		public void AddEndpoints(List<NetworkAttachable.Endpoint> newStuff)
		{
			foreach (NetworkAttachable.Endpoint g in newStuff) {
				if (!connectedEndpoints.Contains (g)) {
					g.graph = this;
					connectedEndpoints.Add (g);
					connectionMask [g.typeIndex]++;
				}
			}
		}

		/// <summary>
		/// Mirrors AddEndpoints: only listed endpoints are detached and uncounted, so a duplicate
		/// or foreign entry leaves the mask unchanged.
		/// </summary>
		public void RemoveEndpoints(List<NetworkAttachable.Endpoint> newStuff)
		{
			foreach (NetworkAttachable.Endpoint g in newStuff) {
				if (connectedEndpoints.Contains (g)) {
					g.graph = null;
					connectedEndpoints.Remove (g);
					connectionMask [g.typeIndex]--;
				}
			}
		}

		public bool CanMerge(Subgraph other)
		{
			return CanMerge(other.connectionMask);
		}

		/// <summary>
		/// Adds the two masks element by element and tests the sum, e.g. {1,0,0,0} plus {0,1,0,0}
		/// gives {1,1,0,0}, which passes.
		/// </summary>
		public bool CanMerge(int[] otherConnections)
		{
			return MergeStateValidation(new int[] {
				connectionMask[0] + otherConnections [0],
				connectionMask[1] + otherConnections [1],
				connectionMask[2] + otherConnections [2],
				connectionMask[3] + otherConnections [3]
			});
		}

		/// <summary>
		/// Reads the summed counts as index 0 FLOW_TO_PRO, 1 FLOW_TO_CON, 2 INVENTORY_TO_PRO and 3
		/// INVENTORY_TO_CON, and rejects forbidden mixes.
		/// </summary>
		public static bool MergeStateValidation(int[] sumConnections)
		{
			int FLOW_TO_PRO = sumConnections [0];
			int FLOW_TO_CON = sumConnections [1];
			int INVENTORY_TO_PRO = sumConnections [2];
			int INVENTORY_TO_CON = sumConnections [3];
			// Several flow endpoints are allowed on one side only: {2,1,0,0} passes, {2,2,0,0}
			// fails.
			if (FLOW_TO_PRO > 1 && FLOW_TO_CON > 1) {
				return false;
			}
			if (FLOW_TO_PRO > 0 && INVENTORY_TO_CON > 0) {
				return false;
			}
			if (FLOW_TO_PRO > 0 && INVENTORY_TO_PRO > 0) {
				return false;
			}
			// FLOW_TO_CON with INVENTORY_TO_CON is the one flow and inventory pair this method
			// accepts, e.g. {0,1,0,1}.
			if (FLOW_TO_CON > 0 && INVENTORY_TO_PRO > 0) {
				return false;
			}
			if (INVENTORY_TO_PRO > 1 && INVENTORY_TO_CON > 1) {
				return false;
			}
			return true;
		}
	}

	/// <summary>
	/// Grid indexed [y][x]: cells under a conveyor hold 0.0 and all other cells hold 1.0.
	/// </summary>
	public float[][] data;
	public Dictionary<Vector2,NetworkAttachable.Endpoint> endpoints = new Dictionary<Vector2, NetworkAttachable.Endpoint>();
	public HashSet<Vector2> enabledPositions = new HashSet<Vector2>();
	/// <summary>
	/// Every conveyor cell gets a capacity of 2, and can_reserve compares the reservations for that
	/// cell against it.
	/// </summary>
	private Dictionary<Vector2,int> capacities = new Dictionary<Vector2, int>();
	private Dictionary<Vector2,int> reservations = new Dictionary<Vector2, int>();
	/// <summary>
	/// Maps each conveyor cell to its subgraph's index in subgraphs, and its keys are the full set
	/// of conveyor cells.
	/// </summary>
	private Dictionary<Vector2,int> subgraphMask = new Dictionary<Vector2, int>();
    /// <summary>
    /// Direction bits per cell: 1 and 2 are the vertical pair and 4 and 8 the horizontal pair.
    /// VisualDebug turns them into arrow sprites.
    /// </summary>
    private Dictionary<Vector2, int> flowMask = new Dictionary<Vector2, int>();
    private List<Subgraph> subgraphs = new List<Subgraph>();
    private List<GameObject> VisualDebugObjects = new List<GameObject>();

	/// <summary>
	/// Filled by validateDrawCommand and used by ActuallyDraw, so the two calls must come in that
	/// order with nothing else changing the network between them.
	/// </summary>
	public List<Vector2> mergePositions = new List<Vector2>();
	private List<Subgraph> mergeSubgraphs = new List<Subgraph>();
	private List<NetworkAttachable.Endpoint> mergeEndpoints = new List<NetworkAttachable.Endpoint>();
	/// <summary>
	/// Cells being deleted, which FindFragments strips from any subgraph it splits.
	/// </summary>
	private List<Vector2> pendingDelete = new List<Vector2>();
	
	public ConveyorNetwork2 ()
	{
		data = Util.CreateFloatArray(Game.current.size_x, Game.current.size_y, 1.0f);
	}

	/// <summary>
	/// Returns a new list holding all current conveyor cells, in dictionary order.
	/// </summary>
	public List<Vector2> VectorList {
		get {
			return subgraphMask.Keys.ToList ();
		}
	}

	/// <summary>
	/// Keyed by position, so Dictionary.Add throws if a second endpoint is registered on the same
	/// cell.
	/// </summary>
	public void RegisterEndpoints(List<NetworkAttachable.Endpoint> es)
	{
		foreach (NetworkAttachable.Endpoint e in es) {
			endpoints.Add (e.position, e);
		}
	}

	/// <summary>
	/// Detaches the endpoints from every subgraph as well, which lowers those subgraphs'
	/// connectionMask counts.
	/// </summary>
	public void DeregisterEndpoints(List<NetworkAttachable.Endpoint> es) {
		foreach (NetworkAttachable.Endpoint e in es) {
			endpoints.Remove (e.position);
		}
		foreach (Subgraph g in subgraphs) {
			g.RemoveEndpoints (es);
		}
	}
	
	public void Reset ()
	{
		subgraphs.Clear ();
		subgraphMask.Clear ();
		capacities.Clear ();
		reservations.Clear ();
		endpoints.Clear ();
		enabledPositions.Clear ();
		data = Util.CreateFloatArray (Game.current.size_x, Game.current.size_y, 1.0f);
	}
	
	/// <summary>
	/// Positions in pending join the subgraphs and the data grid but not enabledPositions, so
	/// DoTextureTiles later skips drawing them.
	/// </summary>
	public void LoadVectors (List<Vector2> vectors, List<Vector2> pending)
	{
		data = Util.CreateFloatArray (Game.current.size_x, Game.current.size_y, 1.0f);
		vectors.ForEach ((e) => {
			enabledPositions.Add (e);
		});
		Subgraph original = new Subgraph ();
		original.vectors = vectors;
		original.vectors.AddRange (pending);
		// Gives every registered endpoint to the combined subgraph so FindFragments can hand each
		// one to the fragment that contains its cell.
		original.connectedEndpoints = endpoints.Values.ToList ();
		int i = 0;
		foreach (Subgraph g in FindFragments(original)) {
			AddSubgraph (g);
			i++;
		}
		ComputeFlow ();
		DoTextureTiles (subgraphMask.Keys.ToList(), true);
	}

	/// <summary>
	/// With additive true, Conveyor tiles are placed; with false, clear tiles are placed. Cells
	/// missing from enabledPositions are skipped either way.
	/// </summary>
	public void DoTextureTiles(List<Vector2> positions, bool additive = true)
	{
		GameMapLayer undergroundLayer = Game.current.Map ().layers [GameMapLayer.UNDERGROUND];
		GameMapLayer tarmacLayer = Game.current.Map ().layers [GameMapLayer.BASE];

		// All tile changes happen between DisableCommitMode and EnableCommitMode on both meshes,
		// so an early return from the loop would leave commit mode off.
		tarmacLayer.TileMesh ().DisableCommitMode ();
		undergroundLayer.TileMesh ().DisableCommitMode ();

		foreach (Vector2 pos in positions) {
			if (!enabledPositions.Contains (pos)) {
				continue;
			}
			GameTile g;
			if (additive) {
				g = new GameTile ("Conveyor", (int)pos.x, (int)pos.y);
			} else {
				g = GameTile.Create (pos, Color.clear);
			}
			undergroundLayer.AddTile (g, true);
			g.Reload (false);
			g.ReloadNeighbors ();

          // The overlay is added whether tiles are being placed or cleared, and only where neither
          // the indoor layer nor the wall layer has a tile. Random.Range with int bounds picks
          // variant 1, 2 or 3.
          if (Game.current.Map().layers[GameMapLayer.INDOORS].GetTileAt(pos) == null && Game.current.Map().layers[GameMapLayer.WALLS].GetTileAt(pos) == null)            
				tarmacLayer.AddTile (GameTile.Create (pos, "TarmacOverlay_0" + UnityEngine.Random.Range (1, 4)), true);
		}

		undergroundLayer.TileMesh ().EnableCommitMode ();
		tarmacLayer.TileMesh ().EnableCommitMode ();
	}

	/// <summary>
	/// Cells outside any subgraph have no counters and so can never be reserved.
	/// </summary>
	public bool can_reserve (Vector2 position)
	{
		if (capacities.ContainsKey (position) && reservations.ContainsKey (position)) {
			return reservations [position] < capacities [position];
		} else {
			return false;
		}
	}
	
	/// <summary>
	/// Does nothing for positions without a reservation counter. release mirrors this.
	/// </summary>
	public void reserve (Vector2 position)
	{
		if (reservations.ContainsKey (position)) {
			reservations [position]++;
		}
	}
	
	public void release (Vector2 position)
	{
		if (reservations.ContainsKey (position)) {
			reservations [position]--;
		}
	}
	
	/// <summary>
	/// Uses g's current list index, so callers must finish any RemoveSubgraph calls first or the
	/// stored ids would point at the wrong subgraph.
	/// </summary>
	private void AddVectorsToSubgraph (Subgraph g, List<Vector2> positions)
	{
		int id = subgraphs.IndexOf (g);
		foreach (Vector2 p in positions) {
			if (!g.vectors.Contains(p)) {
				g.vectors.Add (p);
				capacities [p] = 2;
				reservations [p] = 0;
				subgraphMask [p] = id;
				data [(int)p.y] [(int)p.x] = 0.0f;
			}
		}
	}
	
	/// <summary>
	/// Appends g, so its id is normally the last index. It then marks each of its cells as conveyor
	/// with fresh counters.
	/// </summary>
	private void AddSubgraph (Subgraph g)
	{
		subgraphs.Add (g);
		int id = subgraphs.IndexOf (g);
		foreach (Vector2 p in g.vectors) {
			capacities [p] = 2;
			reservations [p] = 0;
			subgraphMask [p] = id;
			data [(int)p.y] [(int)p.x] = 0.0f;
		}
	}
	
	/// <summary>
	/// Removing g from the list shifts every later subgraph down by one, so the loop below lowers
	/// their stored ids to match. With subgraphs A,B,C, removing B turns C's id 2 into 1.
	/// </summary>
	private void RemoveSubgraph (Subgraph g)
	{
		int id = subgraphs.IndexOf (g);
		subgraphs.Remove (g);
		// g.vectors is left intact, so callers can still read the removed subgraph's cells
		// afterwards.
		foreach (Vector2 p in g.vectors) {
			capacities.Remove (p);
			reservations.Remove (p);
			flowMask.Remove (p);
			subgraphMask.Remove (p);
			data [(int)p.y] [(int)p.x] = 1.0f;
		}
		g.connectedEndpoints.ForEach ((e) => {
			e.graph = null;
		});
		List<Vector2> subtract_ids = new List<Vector2>();
		foreach (KeyValuePair<Vector2,int> kv in subgraphMask) {
			if (kv.Value > id) {
				subtract_ids.Add (kv.Key);
			}
		}
		foreach (Vector2 p in subtract_ids) {
			subgraphMask [p]--;
		}
	}

	public void RemoveVector (Vector2 position, bool draw = true)
	{
		List<Vector2> r = new List<Vector2> ();
		r.Add (position);
		this.RemoveVectors (r, draw);
	}

	/// <summary>
	/// Tiles are cleared before the positions leave enabledPositions, because DoTextureTiles skips
	/// cells that are not enabled.
	/// </summary>
	public void RemoveVectors(List<Vector2> positions, bool draw = true)
	{
		// Held in the field so that FindFragments, called through Defragment, drops these cells
		// from the split subgraphs. The list is cleared again at the end.
		pendingDelete = positions;

		if (draw) {
			DoTextureTiles (pendingDelete, additive: false);
		}

		positions.ForEach ((e) => {
			enabledPositions.Remove (e);
		});

		List<Subgraph> affected = new List<Subgraph> ();
		// Gathers each distinct subgraph that owns a deleted cell. Positions with no conveyor are
		// ignored.
		foreach (Vector2 v in positions) {
			if (subgraphMask.ContainsKey(v)) {
				Subgraph s = subgraphs [subgraphMask [v]];
				if(!affected.Contains(s)) {
					affected.Add (s);
				}
			}
		}
		int SGC = subgraphMask.Count;
		int SGsc = subgraphs.Count;
		Defragment (affected, draw:draw);

		pendingDelete.Clear ();
	}

	/// <summary>
	/// Each affected subgraph is removed and replaced by the pieces left after the deletion. The
	/// new pieces are appended at the end of the list.
	/// </summary>
	private void Defragment(List<Subgraph> affected, bool draw = true)
	{
		foreach (Subgraph s in affected) {
			// Copied first because FindFragments empties s.vectors while grouping them, and the
			// copy is still needed to notify movers on the old cells.
			List<Vector2> formerList = s.vectors.ToList ();
			RemoveSubgraph (s);
			foreach (Subgraph g in FindFragments(s)) {
				AddSubgraph (g);
			}
			if (draw) {
				OnSubgraphChanged (formerList);
			}
		}
		if (draw) {
			VisualDebug ();
		}

	}

	/// <summary>
	/// Clears the pathfinder cache and alerts each NetworkMovement standing on one of the given
	/// cells.
	/// </summary>
	private void OnSubgraphChanged(List<Vector2> old_and_new_or_removed)
	{
		Game.current.Map ().pathfinder.ResetCache (false);
		
		foreach (NetworkMovement n in UnityEngine.Object.FindObjectsOfType<NetworkMovement>()) {
			if (old_and_new_or_removed.Contains (Game.current.WorldToGameCoords (n.transform.position))) {
				n.OnSubgraphChanged ();
			}
		}
	}

	/// <summary>
	/// Empties original.vectors as it groups them into connected pieces, then gives each endpoint
	/// to the piece that holds its position.
	/// </summary>
	private List<Subgraph> FindFragments(Subgraph original)
	{
		List<Subgraph> ret = new List<Subgraph>();
		foreach (Vector2 v in pendingDelete) {
			original.vectors.Remove (v);
		}
		List<List<Vector2>> subgraphs = new List<List<Vector2>> ();
		int i = 0;
		// Each pass seeds a new piece with the first remaining cell and grows it until no
		// remaining cell passes IsOrthogonalTo against any member.
		while (original.vectors.Count > 0) {
			subgraphs.Add (new List<Vector2> {
				original.vectors[0]
			});
			original.vectors.RemoveAt (0);
			int count = original.vectors.Count;
			int size = 1;
			for (int j = 0; j < count; ++j) {
				for (int s = 0; s < size; ++s) {
					if (original.vectors [j].IsOrthogonalTo (subgraphs [i] [s])) {
						subgraphs[i].Add (original.vectors[j]);
						original.vectors.Remove(original.vectors[j]);
						--count;
						++size;
						// Restarts the scan after each join so cells skipped before the piece grew
						// are tested again, and the raised size makes the new member part of the
						// test.
						j = -1;
						break;
					}
				}
			}
			++i;
		}
		
		foreach (List<Vector2> newvectors in subgraphs) {
			Subgraph g = new Subgraph ();
			g.vectors = newvectors;

			// An endpoint whose position lies in no piece is dropped. Null entries are skipped.
			for (int n = original.connectedEndpoints.Count - 1; n >= 0; n--) {
				NetworkAttachable.Endpoint e = original.connectedEndpoints [n];
				if (e != null) {
					foreach (Vector2 position in g.vectors) {
						if (position == e.position) {
							g.AddEndpoints (new List<NetworkAttachable.Endpoint> {e});
							break;
						}
					}
				}
			}
			ret.Add (g);
		}
		return ret;
	}

	/// <summary>
	/// Uses the lists left by validateDrawCommand. With no neighbouring subgraph the cells form a
	/// new subgraph, and otherwise every neighbour is merged into the first one.
	/// </summary>
	public void ActuallyDraw(bool draw = true)
	{
		if (mergeSubgraphs.Count == 0) {
			Subgraph g = new Subgraph();
			g.vectors.AddRange(mergePositions);
            g.AddEndpoints(mergeEndpoints);
            AddSubgraph (g);
		}
		else {
			// The other subgraphs are removed before any cells are added, so the index that
			// AddVectorsToSubgraph reads for mergeSubgraphs[0] is already renumbered.
			for(int i = 1; i < mergeSubgraphs.Count; ++i) {
				RemoveSubgraph (mergeSubgraphs[i]);
			}
			// Marked dirty because its cells and endpoints change, and ComputeFlow only rebuilds
			// dirty subgraphs.
			mergeSubgraphs [0].dirtyFlow = true;
			AddVectorsToSubgraph (mergeSubgraphs [0], mergePositions);
			mergeSubgraphs[0].AddEndpoints(mergeEndpoints);

			// Reads the removed subgraphs' vectors and endpoints, which RemoveSubgraph left in
			// place. AddEndpoints points each endpoint's graph back at the merged subgraph.
			for(int i = 1; i < mergeSubgraphs.Count; ++i) {
				AddVectorsToSubgraph (mergeSubgraphs [0], mergeSubgraphs[i].vectors);
				mergeSubgraphs[0].AddEndpoints (mergeSubgraphs[i].connectedEndpoints);
			}
			if (draw) {
				OnSubgraphChanged (mergeSubgraphs [0].vectors);
			}
		}
		// Cells only become enabled, and so visible to DoTextureTiles and VisualDebug, when draw
		// is true.
		if (draw) {
			mergePositions.ForEach ((e) => {
				enabledPositions.Add (e);
			});

			DoTextureTiles (mergePositions, true);
			VisualDebug ();
		}
	}
    
	/// <summary>
	/// Always destroys the previous arrows. Flow is recomputed whenever enabled is true, but arrows
	/// are only built while the underground layer is active.
	/// </summary>
	public void VisualDebug(bool enabled = true)
    {
        foreach (GameObject o in VisualDebugObjects)
        {
            UnityEngine.Object.Destroy(o);
        }
        VisualDebugObjects.Clear();
        if (!enabled)
            return;
        ComputeFlow();

        if (!UndergroundLayer.isActive)
            return;

        for (int n = 0; n < subgraphs.Count; ++n)
        {
            foreach (Vector2 pos in subgraphs[n].vectors)
            {
                if (!enabledPositions.Contains(pos))
                    continue;
                if (flowMask.ContainsKey(pos))
                {
                    GameObject _o = new GameObject();
                    // The half-unit offset centres the sprite in its grid cell.
                    _o.transform.position = (Vector3)pos + new Vector3(0.5f, 0.5f, -1);
                    SpriteRenderer _s = _o.AddComponent<SpriteRenderer>();
                    _s.sortingLayerName = "AboveEntities";
                    _s.sortingOrder = 201;
                    _s.color = new Color(0.0f, 1.0f, 0.0f, 0.5f);
                    // Values 1, 2, 4 and 8 get single-direction sprites and 3 and 12 get two-way
                    // sprites. Other combinations such as 5 match no case, so the object is still
                    // created but has no sprite.
                    switch (flowMask[pos])
                    {
                        case 1:
                            _s.sprite = SpriteManager.Get("arrows_2");
                            break;
                        case 2:
                            _s.sprite = SpriteManager.Get("arrows_0");
                            break;
                        case 4:
                            _s.sprite = SpriteManager.Get("arrows_1");
                            break;
                        case 8:
                            _s.sprite = SpriteManager.Get("arrows_3");
                            break;
                        case 3:
                            _s.sprite = SpriteManager.Get("arrows_5");
                            break;
                        case 12:
                            _s.sprite = SpriteManager.Get("arrows_4");
                            break;
                    }
                    VisualDebugObjects.Add(_o);
                }
            }
        }
    }

	/// <summary>
	/// Only dirty subgraphs are rebuilt. Their cells are zeroed first so the bits from earlier
	/// paths do not linger, then each endpoint ORs in its own paths.
	/// </summary>
	private void ComputeFlow()
	{
		foreach (Subgraph n in subgraphs) {
			if (n.dirtyFlow) {
				n.dirtyFlow = false;
				foreach (Vector2 pos in n.vectors) {
					flowMask [pos] = 0;
				}
				if (n.connectedEndpoints.Count == 0) {
					continue;
				}
				n.connectedEndpoints.ForEach ((e) => {
					this.ComputeFlowFromEndpoint (n, e);
				});
			}
		}
	}

	/// <summary>
	/// Walks every path from the endpoint to the leaves found by CNGraph and sets a direction bit
	/// on each drawable node. Consumer endpoints get the opposite bit, so their arrows point back
	/// toward the endpoint.
	/// </summary>
	private void ComputeFlowFromEndpoint(Subgraph g, NetworkAttachable.Endpoint e)
	{
		bool legit = g.isLegitHookedUp;
		bool to_inventory = e.isConsumer;

		CNGraph d = new CNGraph (g);
		List<CNGraph.Node> leafs = d.FindLeafTargets (e.position, !e.isConsumer, legit);

		foreach (CNGraph.Node s in leafs) {
			//ComputeFlowToLeaf

			foreach(List<CNGraph.Node> path in s.paths) {
				if(path.Count < 2) {
					continue;
				}
				for(int i = 0; i < path.Count; ++i) {
					CNGraph.Node node = path[i];
					if(!node.isDrawable) {
						continue;
					}
					Vector2 delta;
					// The first node's step is measured from the endpoint's own cell, and later
					// nodes from the node before them.
					if(i == 0) {
						delta = node.position - e.position;
					}
					else {
						delta = node.position - path[i-1].position;
					}
					// For a producer, a step down sets 1 and a step up sets 2, and a consumer
					// swaps them. Any step that is not down, up or right falls to the last branch
					// and is treated as left.
					if(delta == Vector2.down) {
						flowMask [node.position] |= (to_inventory) ? 2 : 1;
					}
					else if(delta == Vector2.up) {
						flowMask [node.position] |= (to_inventory) ? 1 : 2;
					}
					else if(delta == Vector2.right) {
						flowMask [node.position] |= (to_inventory) ? 8 : 4;
					}
					else {
						flowMask [node.position] |= (to_inventory) ? 4 : 8;
					}
				}
			}
		}

	}

	/// <summary>
	/// Checks a draw over the given cells and fills mergePositions, mergeSubgraphs and
	/// mergeEndpoints for ActuallyDraw. The lists are filled even when it returns false.
	/// </summary>
	public bool validateDrawCommand(List<Vector2> positions, bool isFromConstruction = false)
	{
		// The Debug.Log calls below only run when this is set to true.
		bool spew = false;
		mergePositions.Clear ();
		mergeSubgraphs.Clear ();
		mergeEndpoints.Clear ();

		int[] d = new int[4];

		if (spew) {
			Debug.Log ("validating " + positions.Count + " positions");
		}
		for (int i = 0; i < positions.Count; i++) {
			Vector2 position = positions [i];

			PlaceableObject o = Game.current.Map().FindObjectAt(position);

			// Stops at the first cell holding a NetworkAttachable object, so later cells add
			// nothing to the merge lists, although they still count in the 2x2 checks through
			// positions.Contains.
			if (o != null && o.GetComponent<NetworkAttachable> () != null) {
				break;
			}
			// Cells that are already conveyor or awaiting underground construction are not added
			// again unless the call comes from construction.
			if (isFromConstruction || (!subgraphMask.ContainsKey (position) && !Game.current.Map().IsProperty(Cell.Property.PendingUndergroundConstruction, position))) {
				mergePositions.Add (position);
			}

			// The diagonal cells are only tested for existence, while the four orthogonal cells
			// also give the subgraphs to merge.
			Vector2 topleft = new Vector2 (position.x - 1, position.y + 1);
			Vector2 top = new Vector2 (position.x    , position.y + 1);
			Vector2 topright = new Vector2 (position.x + 1, position.y + 1); 
			Vector2 right = new Vector2 (position.x + 1, position.y);
			Vector2 bottomright = new Vector2 (position.x + 1, position.y - 1);
			Vector2 bottom = new Vector2 (position.x   , position.y - 1);
			Vector2 bottomleft = new Vector2 (position.x - 1, position.y - 1);
			Vector2 left = new Vector2 (position.x - 1, position.y);

			Subgraph n_top = null;
			Subgraph n_right = null;
			Subgraph n_bottom = null;
			Subgraph n_left = null;
			if (subgraphMask.ContainsKey (top)) {
				n_top = subgraphs [subgraphMask [top]];
			}
			if (subgraphMask.ContainsKey (right)) {
				n_right = subgraphs [subgraphMask [right]];
			}
			if (subgraphMask.ContainsKey (bottom)) {
				n_bottom = subgraphs [subgraphMask [bottom]];
			}
			if (subgraphMask.ContainsKey (left)) {
				n_left = subgraphs [subgraphMask [left]];
			}

			bool exist_topleft = subgraphMask.ContainsKey (topleft) || positions.Contains (topleft);
			bool exist_top = n_top != null || positions.Contains (top);
			bool exist_topright = subgraphMask.ContainsKey (topright) || positions.Contains (topright);
			bool exist_right = n_right != null || positions.Contains (right);
			bool exist_bottomright = subgraphMask.ContainsKey (bottomright) || positions.Contains (bottomright);
			bool exist_bottom = n_bottom != null || positions.Contains (bottom);
			bool exist_bottomleft = subgraphMask.ContainsKey (bottomleft) || positions.Contains (bottomleft);
			bool exist_left = n_left != null || positions.Contains (left);

			// Refuses any filled 2x2 square. For example, drawing at (5,5) next to existing cells
			// at (4,5), (4,6) and (5,6) fills the left, top-left and top cells and is rejected.
			if ((exist_left && exist_topleft && exist_top)
			    || (exist_top && exist_topright && exist_right)
			    || (exist_bottom && exist_bottomright && exist_right)
			    || (exist_bottom && exist_bottomleft && exist_left)) {
				if (spew) {
					Debug.Log ("2x2 blocks at " + position);
				}
				return false;
			}

			if (n_top != null && !mergeSubgraphs.Contains (n_top)) {
				mergeSubgraphs.Add (n_top);
			}
			if (n_right != null && !mergeSubgraphs.Contains (n_right)) {
				mergeSubgraphs.Add (n_right);
			}
			if (n_bottom != null && !mergeSubgraphs.Contains (n_bottom)) {
				mergeSubgraphs.Add (n_bottom);
			}
			if (n_left != null && !mergeSubgraphs.Contains (n_left)) {
				mergeSubgraphs.Add (n_left);
			}

			if (endpoints.ContainsKey (position) && !mergeEndpoints.Contains (endpoints [position])) {
				mergeEndpoints.Add (endpoints [position]);
			}

		}
		
		// A command in which every cell is already conveyor or pending, or one that stops at the
		// first cell, is rejected.
		if (mergePositions.Count == 0) {
			if (spew) {
				Debug.Log ("0 merge positions");
			}
			return false;
		}

		// Endpoints already attached to a neighbouring subgraph are counted by that subgraph's
		// mask, so they are removed here to avoid counting them twice.
		for (int i = 0; i < mergeSubgraphs.Count; ++i) {
			foreach (NetworkAttachable.Endpoint e in mergeSubgraphs[i].connectedEndpoints) {
				mergeEndpoints.Remove (e);
			}

		}

		foreach (NetworkAttachable.Endpoint e in mergeEndpoints) {
			d[e.typeIndex]++;
		}

		//reject a command that would create more than 1 flow connection on either the producer/dispenser or consumer/acceptors
		bool valid = true;

		// The check uses the new endpoints plus the masks of every subgraph being merged, which
		// matches what the merged subgraph will hold after ActuallyDraw.
		valid = Subgraph.MergeStateValidation ( new int[] {
				d [0] + mergeSubgraphs.Sum (e => e.connectionMask [0]),
				d [1] + mergeSubgraphs.Sum (e => e.connectionMask [1]),
				d [2] + mergeSubgraphs.Sum (e => e.connectionMask [2]),
				d [3] + mergeSubgraphs.Sum (e => e.connectionMask [3])
		});


		if (spew && valid == false) {
			Debug.Log ("MergeStateValidation failed");

			int SGind = 0;
			foreach (Subgraph sub in subgraphs) {
				Debug.Log ("Subgraph " + SGind + " endpoints=" + sub.connectedEndpoints.Count + " mask=" + sub.maskString);
				SGind++;
			}
		}

		return valid;
	}
}
