/*
 * Pushes placeable objects up against wall tiles lying just north or south of their footprint.
 * Each instance keeps two edges: the row of cells above its footprint and the row below it. On
 * placement it checks which edges hold walls and moves the object 0.3 units toward the first
 * allowed edge that does. It also shifts the object's sorting order and, for the south edge only,
 * adds copies of the wall sprites drawn over the object. The cell-to-object index and the instance
 * list live on Game.current and are shared by every instance; ReloadAll rebuilds the index by
 * replaying placement for all of them.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

public class AttachToWall : MonoBehaviour
{
	/// <summary>
	/// Maps each cell of an attached edge to its object; OnPlacement fills it and ResetAll clears
	/// it before a full pass.
	/// </summary>
	private static Dictionary<Vector2, AttachToWall> index {
		get { return Game.current.AttachToWall_index; }
	}
	public static List<AttachToWall> All {
		get { return Game.current.AttachToWall_All; }
	}

	/// <summary>
	/// One side of the footprint: the cells to check, plus mask, which has one entry per wall cell
	/// found by the last Activate, holding its occlusion sprite or null when none was made.
	/// </summary>
	private class Edge
	{
		public Vector2 direction;
		public List<Vector2> positions = new List<Vector2>();

        public bool invalidated = true;
        public int newWallCount = 0;
        public Dictionary<Vector2, GameObject> mask = new Dictionary<Vector2, GameObject>();
		
		public Edge (Vector2 direction) { this.direction = direction; }
		
		public string name {
			get {
				if (direction == Vector2.up) return "North";
                if (direction == Vector2.right) return "East";
                if (direction == Vector2.down) return "South";
                return "West";
			}
		}

        /// <summary>
        /// Counts wall cells and flags the edge when the walls no longer match mask: a wall cell
        /// missing from mask, a mask sprite showing a different wall sprite, or a masked cell that
        /// now has no tile.
        /// </summary>
        public void Update() {
            newWallCount = 0;
            invalidated = false;

            foreach (Vector2 position in positions) {
                GameTile tile = Game.current.Map().layers[GameMapLayer.WALLS].GetTileAt(position);

                if (tile != null && tile.name == "Wall") {
                    newWallCount++;

                    // A null mask entry is a wall with no occlusion sprite, so only its presence
                    // is checked.
                    if (!mask.ContainsKey(position) || (mask[position] != null && mask[position].GetComponent<SpriteRenderer>().sprite.name != tile.spriteName)) {
                        invalidated = true;
                    }

                } else if (tile == null && mask.ContainsKey(position)) {
                    invalidated = true;
                }

            }
        }

        /// <summary>
        /// Null entries are skipped; underground tints every mask sprite grey instead of white.
        /// </summary>
        public void SetVisible(bool enabled, bool underground = false) {
            foreach (Vector2 position in mask.Keys) {
                if (mask[position] != null) {
                    mask[position].gameObject.SetActive(enabled);
                    mask[position].GetComponent<SpriteRenderer>().color = underground ? new Color(0.325f, 0.325f, 0.325f) : Color.white;
                }
            }
        }

        /// <summary>
        /// Emptying mask makes the edge count as unattached until Activate runs again.
        /// </summary>
        public void Deactivate() {
            foreach (Vector2 position in mask.Keys) {
                if (mask[position] != null) {
                    UnityEngine.Object.Destroy(mask[position]);
                }
            }
            mask.Clear();
        }

        /// <summary>
        /// i counts every cell, wall or not, so each mask sprite sits i tiles right of the first
        /// cell.
        /// </summary>
        public void Activate(AttachToWall parent, bool requiresOcclusion = false) {
            int i = 0;
            foreach (Vector2 position in positions) {
                GameTile tile = Game.current.Map().layers[GameMapLayer.WALLS].GetTileAt(position);
                
                if (tile != null && tile.name == "Wall") {
                    mask[position] = null;

                    if (requiresOcclusion) {
                        mask[position] = new GameObject("OcclusionMask");
                        mask[position].transform.SetParent(parent.transform, false);
                        SpriteRenderer spriteRenderer = mask[position].AddComponent<SpriteRenderer>();
                        spriteRenderer.sprite = SpriteManager.Get(tile.spriteName);
                        spriteRenderer.material = Game.current.Map().UnlitDefaultMaterial;
                        spriteRenderer.sortingLayerName = "Entities";
                        // One step above the parent's order, so the wall copy draws over the
                        // object.
                        spriteRenderer.sortingOrder = parent.GetComponentInParent<SpriteRenderer>().sortingOrder + 1;
                        // Subtracting offset cancels the parent's shift, so the copy stays over
                        // the wall.
                        mask[position].transform.localPosition = new Vector2(0.5f, -0.5f) - parent.offset + new Vector2(i, 0);
                    }
                }

                i++;
            }
        }

		public override string ToString() {
			return name + "=" + positions.Count + " walls=" + mask.Count;
		}
	}
	/// <summary>
	/// Index 0 is north and 1 is south, as Startup adds them; possibleEdgeIDs lists the indexes
	/// allowed by facing, in the order they are tried.
	/// </summary>
	private List<Edge> edges = new List<Edge>();
	private List<int> possibleEdgeIDs = new List<int>();

	private PlaceableObject placeable;
	private GameObject occlusion_mask;
	public Vector2 offset = new Vector2();
	/// <summary>
	/// Captured in Awake; every wall offset is applied from this base.
	/// </summary>
	private Vector3 originalPosition;
	private Vector2 testPosition;
	private bool hasAppliedChanges = false;
	/// <summary>
	/// Static, so only one reload pass exists for all instances.
	/// </summary>
	private static Coroutine resetRoutine;
	private int originalSortingOrder;
	private SpriteRenderer parentRenderer;

	private void Startup() {
		edges.Add (new Edge(Vector2.up));
		edges.Add (new Edge(Vector2.down));

		// For footprint min (2,3) and size (2,1), the rect has min (1,2) and max (5,5); the
		// corners removed are (1,2), (4,4), (4,2) and (1,4), cells with y 4 go north and y 2 go
		// south, and side-column cells join neither edge.
		Rect rect = new Rect(placeable.footprint.min - new Vector2(1,1), placeable.footprint.size + new Vector2(2,2));
		List<Vector2> tiles = Util.RectToVector2(rect);
		tiles.Remove(rect.min);
		tiles.Remove(rect.max + new Vector2(-1, -1));
		tiles.Remove(rect.min + new Vector2(rect.size.x - 1, 0));
		tiles.Remove(rect.min + new Vector2(0, rect.size.y - 1));

		foreach (Vector2 pos in tiles) {
			if (pos.y == (rect.max.y - 1)) edges[0].positions.Add(pos);
			else if (pos.y == rect.min.y) edges[1].positions.Add(pos);
		}

		PlaceableObject.Orientation facing = placeable.facing;
		// Front allows north and Back allows south; Type2 allows both, and since 0 is added first,
		// north is tried first.
		if (facing == PlaceableObject.Orientation.Front || (facing == PlaceableObject.Orientation.Back && placeable.rotateType == PlaceableObject.RotateType.Type2)) {
			possibleEdgeIDs.Add(0);
		}
		if (facing == PlaceableObject.Orientation.Back || (facing == PlaceableObject.Orientation.Front && placeable.rotateType == PlaceableObject.RotateType.Type2)) {
			possibleEdgeIDs.Add(1);
		}
	}

	/// <summary>
	/// When no edge changed, only registers the attached edge in the index again. Position and
	/// sorting order are reset before a new offset is applied, so repeated calls never add up.
	/// </summary>
	private void OnPlacement() {
        edges.ForEach(e => { e.Update(); });
        if (edges.Count(e => e.invalidated) > 0) {
            // Read once, on the first rebuild, before any offset has changed the sorting order.
            if (parentRenderer == null) {
                parentRenderer = GetComponent<SpriteRenderer>();
                originalSortingOrder = parentRenderer.sortingOrder;
            }

            transform.position = originalPosition;
            parentRenderer.sortingOrder = originalSortingOrder;
            edges.ForEach(e => { e.Deactivate(); });
            // Only the first allowed edge with walls attaches; if none has walls, the object stays
            // at its base with no masks and no index entries.
            foreach (int edgeId in possibleEdgeIDs) {
                Edge edge = edges[edgeId];

                if (edge != null && edge.newWallCount > 0) {
                    offset = edge.direction * 0.3f;
                    // With size_y 100, north gives round(-0.3 / 100 * 63900) = -192 and south
                    // gives +192.
                    int y = (int)Mathf.Round((-offset.y / Game.current.size_y) * 63900);
                    parentRenderer.sortingOrder += y;
                    transform.position = originalPosition + (Vector3)offset;
                    edge.Activate(this, edgeId == 1);
                    // Every cell of the edge is indexed, including cells without walls.
                    edge.positions.ForEach(e => {
                        index[e] = this;
                    });
                    break;
                }

            }
        } else {
            foreach (Edge edge in edges) {
                if (edge.mask.Count > 0) {
                    edge.positions.ForEach(e => {
                        index[e] = this;
                    });
                }
            }
        }
	}

	/// <summary>
	/// Stopping the running pass first keeps two passes from filling the index at once.
	/// </summary>
	public static void ReloadAll() {
		if (resetRoutine != null) {
			Game.current.StopCoroutine(resetRoutine);
		}

		resetRoutine = Game.current.StartCoroutine(ResetAll());
	}

	/// <summary>
	/// One instance is placed per frame, so FindAt misses objects not yet reached during the pass;
	/// All.Count is reread each step.
	/// </summary>
	private static IEnumerator ResetAll() {
        index.Clear();
		for (int i = 0; i < All.Count; ++i) {
			if (All[i] != null) {
				All[i].OnPlacement();
			}
			
			yield return null;
		}
		resetRoutine = null;
	}

	public static AttachToWall FindAt(Vector2 position) {
        if (index.ContainsKey(position))
            return index[position];
		return null;
	}

	public void ShowMask(bool enabled) {
		edges.ForEach(e => { e.SetVisible(enabled); });
	}

	/// <summary>
	/// placeable must be fetched before Startup reads its footprint and facing.
	/// </summary>
	void Awake()
	{
		All.Add(this);
		placeable = GetComponent<PlaceableObject>();
		originalPosition = transform.position;
		Startup();
	}

	void OnDestroy ()
	{
		if (Game.isQuitting) {
			return;
		}
		All.Remove(this);
		edges.ForEach(e => { e.Deactivate(); });
	}

    /// <summary>
    /// Unlike ShowMask, forces every mask visible and only chooses the tint.
    /// </summary>
    public void DisplayAsUnderground(bool enabled) {
        edges.ForEach(e => { e.SetVisible(true, enabled); });
    }
}
