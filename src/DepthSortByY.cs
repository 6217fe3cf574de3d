/*
 * Orders an object's renderers for drawing by the y of its floor point: higher points get a lower
 * sortingOrder, spread linearly from 32000 at y 0 to -31900 at the map's height. Init gathers
 * child renderers once, assigns materials by placement kind and ranks the renderers by their
 * authored sortingOrder. SetSortOrder then gives rank i the base order plus i plus 1. With
 * RequiresContinuousUpdate off, callers must call SetSortOrder after moving the object.
 * FixedPosition, when set, replaces the transform position.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

public class DepthSortByY : MonoBehaviour
{
    public static int OFFSET = 32000;

    public int DepthHeight = 1;              // The height this is considered for depth
    public int CurrentMainSortOrder;
    public bool RequiresContinuousUpdate = true;
    [System.NonSerialized]
    public Vector3? FixedPosition;
    public float FloorPoint;

    private PlaceableObject placeableObj;
    private Dictionary<Renderer, int> orderedParts = new Dictionary<Renderer, int>();           // All the child sprites in this composite, their offset
    public List<Renderer> excludedRenderers = new List<Renderer>();
    private List<Renderer> orderedRenderers = new List<Renderer>();
    private CompositeSprite compositeSprite;
    private bool initRan;
    private Agent.BaseAgent agent;
    private int LastUpdateFrame;

    private Vector3 position_accessor {
        get {
            return FixedPosition != null ? (Vector3)FixedPosition : gameObject.transform.position;
        }
    }

    public void Add(Renderer renderer)
    {
        if (renderer == null || orderedRenderers.Contains(renderer))
            return;

        // New renderers rank after all existing ones and are not re-sorted by their own
        // sortingOrder.
        orderedParts.Add(renderer, orderedParts.Count);
        orderedRenderers.Add(renderer);
    }
    public void Remove(Renderer renderer)
    {
        if (renderer == null)
            return;

        orderedParts.Remove(renderer);
        orderedRenderers.Remove(renderer);
    }
    public void OnDrawGizmos()
    {
        Gizmos.color = Color.red;
        Gizmos.DrawCube(FloorPointV3(), new Vector3(0.2f, 0.2f, 0.2f));
    }
    private void Start() {
        placeableObj = GetComponent<PlaceableObject>();
        compositeSprite = GetComponentInChildren<CompositeSprite>();
        agent = GetComponent<Agent.BaseAgent>();
        Init();
    }
    public void SetRenderersActive(bool active_or_disabled) {
        foreach(Renderer sp_renderer in orderedParts.Keys) {
            sp_renderer.enabled = active_or_disabled;
        }
    }
    public void SetColor(Color color) {
        // Only SpriteRenderers are tinted; the mesh renderers added for thought bubbles keep their
        // color.
        foreach(SpriteRenderer sp_renderer in orderedParts.Keys.OfType<SpriteRenderer>()) {
            sp_renderer.color = color;
        }
    }
    public void SetTemporarySortingOrder(int order) {
        foreach (Renderer sp_renderer in orderedParts.Keys) {
            sp_renderer.sortingOrder = order;
        }
    }
    public void SetSortingLayerName(string layer_name) {
        foreach (Renderer sp_renderer in orderedParts.Keys) {
            if (gameObject.name.Contains("Gate") && sp_renderer.gameObject != gameObject) continue; // Don't change sorting layer for children of gates
            sp_renderer.sortingLayerName = layer_name;
        }
    }
    public void Init(Vector2? position = null) {
        // Runs once; a later call returns here and ignores its position argument.
        if (initRan) return;

        if (position != null) {
            FixedPosition = (Vector3?)position;
        }

        initRan = true;
        placeableObj = GetComponent<PlaceableObject>();

        Material mat;

        // Outdoor placeables, other placeables and non-placeables each get a different map
        // material.
        if(placeableObj != null && placeableObj.ContainsProperty(PlaceableObject.GroupType.Outdoors)) {
            mat = Game.current.Map().OutdoorMaterial;
        } else if(placeableObj != null) {
            mat = Game.current.Map().IndoorObjectMaterial;
        } else {
            mat = Game.current.Map().IndoorMaterial;
        }

        orderedParts.Clear();
        foreach (SpriteRenderer renderer in gameObject.GetComponentsInChildren<SpriteRenderer>())
        {
            if (renderer.sortingLayerName == "UI") continue;
            if(renderer.gameObject.name == "OcclusionMask") {
                renderer.sharedMaterial = Game.current.Map().UnlitDefaultMaterial;
                renderer.sortingLayerName = "Entities";
            }
            else if(renderer.gameObject.name == "ATC Lights") {
            }
            else if (gameObject.name.Contains("Runway")) {
                // For runways the material goes on the root's SpriteRenderer, once per child
                // renderer, and never on the child itself.
                gameObject.GetComponent<SpriteRenderer>().sharedMaterial = mat;
            }
            else if (!gameObject.name.Contains("ThoughtBubble")) {
                renderer.sharedMaterial = mat;
            }
            // Excluded renderers still get the material change above but are left out of sorting,
            // as are ATC lights and shadows.
            if (excludedRenderers.Contains(renderer)) continue;
            if(renderer.gameObject.name != "ATC Lights" && renderer.gameObject.name != "Shadow")
                orderedParts.Add(renderer, renderer.sortingOrder);
        }

        if (GetComponent<ThoughtBubble>() != null) {
            foreach (MeshRenderer renderer in gameObject.GetComponentsInChildren<MeshRenderer>()) {
                orderedParts.Add(renderer, renderer.sortingOrder);
            }
        }

        // Rank comes from the authored sortingOrder, so children authored at 0, 5 and 2 end up
        // ordered first, third, second.
        orderedRenderers = orderedParts.Keys.OrderBy(e => orderedParts[e]).ToList();
        // For hangars the second-ranked renderer moves to the Default layer.
        if (GetComponent<Hangar>() != null && orderedParts.Count > 1) orderedRenderers[1].sortingLayerName = "Default"; ;
        SetSortOrder();
    }
    private void OnPlacement() {
        if (!gameObject.name.Contains("Runway")) {
            SetSortingLayerName("Entities");
        }

        if (gameObject.name == "Bench") {
            // A negative DepthHeight moves the floor point up: -34 puts it 3.4 above the pivot, so
            // a sideways bench sorts behind more of what stands near it.
            if (placeableObj.facing == PlaceableObject.Orientation.Left || placeableObj.facing == PlaceableObject.Orientation.Right) {
                DepthHeight = -34;
            }
            else {
                DepthHeight = -3;
            }
            SetSortOrder();
        }

        if(gameObject.name == "人体扫描仪") {
            DepthHeight = -9;
            SetSortOrder();
        }
    }
    private Vector3 FloorPointV3()
    {
        return new Vector3(position_accessor.x, GetFloorPoint());
    }
    /// <summary>
    /// Also stores the result in FloorPoint. Surface-mounted objects use a fixed 1.5 below the
    /// position; others use DepthHeight in tenths, so the default 1 gives y minus 0.1.
    /// </summary>
    private float GetFloorPoint() // Depth height taken from this
    {
        if (placeableObj != null && placeableObj.ContainsProperty(PlaceableObject.GroupType.OnSurface)) {
            return FloorPoint = position_accessor.y - 1.5f;
        }

        return FloorPoint = position_accessor.y - DepthHeight / 10f;
    }
    public void SetSortOrder()
    {
        if (!initRan || !this.enabled) return;
        // Driveable objects get a fixed low order on their own SpriteRenderer only and skip all
        // per-child sorting.
        if (placeableObj != null && placeableObj.ContainsProperty(PlaceableObject.GroupType.Driveable)) {
            GetComponent<SpriteRenderer>().sortingOrder = -31000;
            return;
        }
        if (compositeSprite != null) {
            // The composite mesh takes the base order, and every listed renderer starts one above
            // it.
            compositeSprite.mesh_renderer.sortingOrder = GetSortOrderForIndex(0);
            CurrentMainSortOrder = compositeSprite.mesh_renderer.sortingOrder;
        }

        for (int i = 0; i < orderedRenderers.Count; i++)
        {
            Renderer renderer = orderedRenderers[i];
            if (renderer != null)
            {
                renderer.sortingOrder = GetSortOrderForIndex(i) + 1;
                if(!RequiresContinuousUpdate && renderer.gameObject.name == "OcclusionMask") {
                    // A static occlusion mask gets one extra step, which puts it level with the
                    // next rank.
                    renderer.sortingOrder += 1; 
                }
                // When at least one renderer exists, the first one's order replaces the
                // composite's order in CurrentMainSortOrder.
                if (i == 0)
                    CurrentMainSortOrder = renderer.sortingOrder;
            }
        }
    }

    /// <summary>
    /// Mathf.Lerp clamps its fraction to 0..1. Example: with a map height of 100, a floor point of
    /// 50 gives 32000 - 63900 * 0.5 = 50, plus the index.
    /// </summary>
    private int GetSortOrderForIndex(int sprite_index_within_go = 0) {
        return Mathf.RoundToInt(Mathf.Lerp(32000f, -31900f, GetFloorPoint() / Game.current.size_y) + sprite_index_within_go);
    }

    /// <summary>
    /// Same mapping for a raw y, with no index and no object state; the default depth_height of 10
    /// measures from one unit below y_position.
    /// </summary>
    public static int GetSortOrderForPos(float y_position, int depth_height = 10) {
        return Mathf.RoundToInt(Mathf.Lerp(32000f, -31900f, (y_position - depth_height / 10f) / Game.current.size_y));
    }

    public string Inspect(GameObject tab) {
        return "主要渲染排序次序" + CurrentMainSortOrder + "\n上次更新框架:" + LastUpdateFrame;
    }

    private void Update() {
        if (RequiresContinuousUpdate) {
            LastUpdateFrame = Time.frameCount;
            SetSortOrder();
        }
    }
}
