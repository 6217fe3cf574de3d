/*
 * Places and removes road and taxiway blocks on the map grid: "1way-road" blocks cover 2×2 tiles
 * and every other prefix covers 10×10. Create checks map bounds, instantiates the prefab and
 * writes the node into the map's roadNodes grid. Start then marks those cells driveable, registers
 * the node with the caches and the vehicle path graph, and refreshes sprites. delete undoes the
 * cell changes, refreshes neighbours and refunds part of the cost. OnDestroy removes the node from
 * the registries and graph. GetData and ReturnData save and restore the node, recomputing the size
 * from the prefix.
 */
using CooperativeAstar;
using System.Collections.Generic;
using UnityEngine;

public class RoadNode : MonoBehaviour, IJsonSaveable
{
    public static string FOLDER = "Roads/";
    public static GameObject RoadNodeContainer
    {
        get
        {
            return Game.current.RoadNodeContainer;
        }
    }
    public Vector2 bottomLeft;
    [System.NonSerialized]
    public Vector2 size;
    [System.NonSerialized]
    public Vector2 direction;
    [System.NonSerialized]
    public Agent.Vehicle occupied_by;
    [System.NonSerialized]
    public List<RoadNode> orthoNeighbors = new List<RoadNode>();
    [System.NonSerialized]
    public List<RoadNode> forwardNeighbors = new List<RoadNode>();
    Transform parentTransform;
    GameObject arrow;

    public bool immutable;
    public bool hidden;

    /// <summary>
    /// "1way-road" uses the Road tool's cost; any other prefix uses the Taxiway tool's cost.
    /// </summary>
    static public double cost(string prefix)
    {
        return (prefix == "1way-road" ? Game.current.Map().GetTerrainTool("Road") : Game.current.Map().GetTerrainTool("Taxiway")).cost;
    }
    /// <summary>
    /// Half the build cost with its sign flipped: a cost of 100 gives -50.
    /// </summary>
    static public double refund(string prefix)
    {
        return RoadNode.cost(prefix) * -0.5;
    }
    static public string prefixToName(string prefix)
    {
        return prefix == "1way-road" ? "Road" : "Taxiway";
    }
    [System.NonSerialized]
    public string prefix;
    public string prefab
    {
        get
        {
            return FOLDER + prefix;
        }
    }
    public bool isOneWay
    {
        get
        {
            return prefix == "1way-road";
        }
    }
    public bool isTaxi
    {
        get
        {
            return prefix == "taxi";
        }
    }
    /// <summary>
    /// Initializes the vehicle pathfinder's graph on every access before looking up this node in
    /// it.
    /// </summary>
    public CooperativeAstar.Node Node
    {
        get
        {
            Game.current.Map().vehiclePathfinder.map.InitializeGraph();
            return Game.current.Map().vehiclePathfinder.map.GetNode(this);
        }
    }

    /// <summary>
    /// Lays down fixed downward one-way roads, one column per lane, two tiles apart, in 2-tile
    /// steps along the map's height. With lanes = 2, the columns start at x 0 and x 2. Create
    /// rejects any block that would cross the map edge.
    /// </summary>
    static public void DrawImmutableRoad(int lanes = 1)
    {
        for (int lane = 1; lane <= lanes; lane++)
        {
            int laneX = (lane - 1) * 2;
            for (int y = 0; y < Game.current.size_y; y += 2)
            {
                RoadNode.Create("1way-road", new Vector2(laneX, y), true, Vector2.down);
            }
        }
    }

    /// <summary>
    /// Without a vehicle, any occupant counts. A deadlock-breaker vehicle never sees a node as in
    /// use. Any other vehicle sees a node as in use only if a different vehicle occupies it.
    /// </summary>
    public bool IsInUse(Agent.Vehicle ignored_vehicle = null)
    {
        if (ignored_vehicle == null)
        {
            return occupied_by != null;
        }
        else
        {
            // A deadlock breaker ignores occupancy
            if (ignored_vehicle.DeadlockBreaker)
            {
                return false;
            }
        }
        // Otherwise if there is an occupying agent and it isn't us, the node is in use.
        if (occupied_by != null && ignored_vehicle != occupied_by)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Sums the covered tile positions, adds (1.5, 1.5) once, and divides by the tile count. A 2×2
    /// node at (0, 0) sums to (2, 2), becomes (3.5, 3.5), and ends at (0.875, 0.875).
    /// </summary>
    public Vector2 VisualCenter()
    {
        Vector2 res, visualPos;
        visualPos = new Vector2();
        foreach (Vector2 pos in CoveredGameTiles())
        {
            visualPos = visualPos + pos;
        }
        visualPos = visualPos + new Vector2(1.5f, 1.5f);
        res = visualPos / CoveredGameTiles().Count;
        return res;
    }

    /// <summary>
    /// Save shape for a node. size is not stored, because ReturnData derives it from the prefix.
    /// </summary>
    private class _RoadNode
    {
        public string prefix;
        public Vector2 bottomLeft;
        public bool immutable;
        public Vector2 direction;
        public Agent.Vehicle occupied_by;
        public bool enabled;
    }
    public object GetData(object data = null)
    {
        _RoadNode node_data = new _RoadNode
        {
            prefix = prefix,
            bottomLeft = bottomLeft,
            immutable = immutable,
            direction = direction,
            occupied_by = occupied_by,
            enabled = enabled
        };

        return node_data;
    }
    /// <summary>
    /// Restores the fields and recomputes size from the prefix, since size is not serialized. It
    /// then writes this node into roadNodes for every covered tile without skipping off-map rows.
    /// Disabled nodes are hidden and get their arrow and sprites at once.
    /// </summary>
    public void ReturnData(object data)
    {
        _RoadNode node_data = (_RoadNode)data;
        prefix = node_data.prefix;
        bottomLeft = node_data.bottomLeft;
        immutable = node_data.immutable;
        direction = node_data.direction;
        occupied_by = node_data.occupied_by;
        enabled = node_data.enabled;
        if (prefix == "1way-road")
        {
            size = new Vector2(2, 2);
        }
        else
        {
            size = new Vector2(10, 10);
        }
        foreach (Vector2 pos in CoveredGameTiles()) {
            Game.current.Map().roadNodes[(int)pos.y][(int)pos.x] = this;
        }
        if (!enabled)
        {
            hidden = true;
            BuildArrow();
            RoadNodeBitmask.SetSprites(this);
        }
    }

    void Awake()
    {
        Game.current.RoadNodes_All.Add(this);
    }

    /// <summary>
    /// Parents the node to the container unless Create was given a parent. Size comes from the
    /// prefix; only one-way roads get an arrow.
    /// </summary>
    void Start()
    {
        if (parentTransform == null)
        {
            transform.SetParent(RoadNodeContainer.transform);
        }
        else
        {
            transform.SetParent(parentTransform);
        }

        if (isOneWay)
        {
            size = new Vector2(2, 2);
            BuildArrow();
        }
        else
        {
            size = new Vector2(10, 10);
        }
        // Rows outside the map are skipped; columns were already bounds-checked by Create.
        foreach (Vector2 pos in CoveredGameTiles())
        {
            // don't place road component off the map
            if (pos.y >= Game.current.size_y || pos.y < 0)
            {
                continue;
            }
            Game.current.Map().Set(pos, Cell.Property.Driveable, 0);
            Game.current.Map().Set(pos, Cell.Property.buffSpeed, 1);
            Game.current.Map().roadNodes[(int)pos.y][(int)pos.x] = this;
        }

        // Any non-taxi prefix marks the spawner's roads dirty.
        if (!isTaxi)
        {
            // NOTE: One-way roads should not be detected by this, because they shouldn't "connect to the airport".
            Spawner.SetDirtyRoads();
        }

        ObjectCache.instance.roads.Add(this);
        Game.current.objects.Add(gameObject);
        // Update graph
        CooperativeAstar.Map.instance.Add(this);

        CheckNeighbors();
    }

    /// <summary>
    /// Builds the arrow at most once, and only on one-way roads, placing it at the block's centre.
    /// Vector2.Angle is unsigned (0–180), so downward directions add 180: (0, -1) gives 90 + 180 =
    /// 270, while (0, 1) gives 90.
    /// </summary>
    void BuildArrow()
    {
        if (isOneWay && arrow == null)
        {
            arrow = Util.Create3D("New Arrow", Vector3.zero, gameObject);
            Vector2 topLeft = bottomLeft + size * 0.5f;
            arrow.transform.parent = this.transform;
            arrow.transform.position = topLeft;
            arrow.gameObject.name = "Arrow";
            arrow.GetComponent<SpriteRenderer>().material = Game.current.Map().OutdoorMaterial;
            if (direction.y < 0)
            {
                arrow.transform.localEulerAngles = new Vector3(0, 0, Vector2.Angle(Vector2.right, direction) + 180);
            }
            else
            {
                arrow.transform.localEulerAngles = new Vector3(0, 0, Vector2.Angle(Vector2.right, direction));
            }
        }
    }

    /// <summary>
    /// The whole block must fit inside the map, or the call logs an error and returns null. For
    /// "1way-road", dir must be supplied, because casting a null Vector2? throws. The stored corner
    /// is rounded, the object is placed at the block's centre, and the pathfinder cache is reset.
    /// </summary>
    public static RoadNode Create(string prefix, Vector2 bottomLeft, bool immutable = false, Vector2? dir = null, Transform parent = null)
    {
        Vector2 size;
        if (prefix == "1way-road")
        {
            size = new Vector2(2, 2);
        }
        else
        {
            size = new Vector2(10, 10);
        }
        if (bottomLeft.x < 0 || bottomLeft.y < 0 || bottomLeft.x + size.x > Game.current.size_x || bottomLeft.y + size.y > Game.current.size_y)
        {
            Debug.LogError("Can't create RoadNode." + prefix + " at " + bottomLeft.ToString());
            return null;
        }
        //make Gameobject(prefab)
        GameObject gameObject = Instantiate(Resources.Load("Roads/RoadNodeMulti")) as GameObject;
        gameObject.GetComponent<Prefab>().Register();

        RoadNode node = gameObject.GetComponent<RoadNode>();
        node.prefix = prefix;
        node.immutable = immutable;
        node.bottomLeft = bottomLeft;
        node.bottomLeft.x = Mathf.Round(bottomLeft.x);
        node.bottomLeft.y = Mathf.Round(bottomLeft.y);
        node.parentTransform = parent;
        if (prefix == "1way-road")
        {
            node.size = new Vector2(2, 2);
            node.direction = (Vector2)dir;
        }
        else
        {
            node.size = new Vector2(10, 10);
        }

        gameObject.transform.position = new Vector3(
            bottomLeft.x + node.size.x * 0.5f, bottomLeft.y + node.size.y * 0.5f, -0.0001f);

        foreach (Vector2 pos in node.CoveredGameTiles())
        {
            // don't place road component off the map
            if (pos.y >= Game.current.size_y || pos.y < 0)
            {
                continue;
            }
            Game.current.Map().roadNodes[(int)pos.y][(int)pos.x] = node;
        }

        node.BuildArrow();

        Game.current.Map().pathfinder.ResetCache(false);

        return node;
    }

    /// <summary>
    /// The default Color argument is all-zero, which this method turns into red; turning the light
    /// off sets every child sprite back to white.
    /// </summary>
    public void DebugLight(bool turnon = true, Color c = new Color())
    {
        if (c == default(Color))
        {
            c = Color.red;
        }
        SpriteRenderer[] children = GetComponentsInChildren<SpriteRenderer>();
        foreach (SpriteRenderer mesh in children)
        {
            if (turnon)
            {
                mesh.color = c;
            }
            else
            {
                mesh.color = Color.white;
            }
        }
    }

    /// <summary>
    /// Immutable nodes are refused and false is returned. Otherwise each valid covered cell is set
    /// back to non-driveable and cleared from roadNodes. Its speed buff drops to 0.8 on grass and
    /// stays 1 elsewhere. Neighbours are refreshed so their sprites stop connecting to this node.
    /// </summary>
    public bool delete(bool withRefund = true)
    {
        if (immutable)
        {
            UnityEngine.Debug.Log("that road is immutable");
            return false;
        }
        foreach (Vector2 pos in CoveredGameTiles())
        {
            if (!pos.IsValidMapPosition())
            {
                continue;
            }
            Game.current.Map().Set(pos, Cell.Property.Driveable, 1);
            Game.current.Map().roadNodes[(int)pos.y][(int)pos.x] = null;
            GameTile groundTile = Game.current.Map().layers[GameMapLayer.BASE].GetTileAt(pos);
            if (groundTile != null && groundTile.name == "Grass")
            {
                Game.current.Map().Set(pos, Cell.Property.buffSpeed, 0.8f);
            }
            else
            {
                Game.current.Map().Set(pos, Cell.Property.buffSpeed, 1);
            }
        }
        foreach (RoadNode neighbor in RoadNodeBitmask.allAdjacentNodes(this, false))
        {
            neighbor.CheckNeighbors();
        }

        // Disabled and taxi nodes skip marking the spawner's roads dirty.
        if (enabled && !isTaxi)
        {
            // NOTE: One-way roads should not be detected by this, because they shouldn't "connect to the airport".
            Spawner.SetDirtyRoads();
        }

        if (withRefund)
        {
            double refund = RoadNode.refund(this.prefix);
            Game.current._money.ChangeBalance(refund, "Refund " + prefixToName(this.prefix));
        }
        ObjectPool.current.Dispose(gameObject);
        return true;
    }

    /// <summary>
    /// When the game is quitting, nothing is unregistered.
    /// </summary>
    void OnDestroy()
    {
        if (Game.isQuitting)
        {
            return;
        }
        // NOTE: Unity OnDestroy can be called at any time, even after the app is closing
        if (Game.current != null)
        {
            Game.current.objects.Remove(gameObject);
        }
        ObjectCache.instance.roads.Remove(this);
        Game.current.Map().vehiclePathfinder.map.Remove(this);
        Game.current.Map().pathfinder.ResetCache(false);
        Game.current.RoadNodes_All.Remove(this);
    }
    public void CheckNeighbors()
    {
        RoadNodeBitmask.SetSprites(this);
    }
    /// <summary>
    /// Lists tiles row by row from bottomLeft: 4 for a 2×2 node, 100 for a 10×10 one.
    /// </summary>
    public List<Vector2> CoveredGameTiles()
    {
        List<Vector2> tiles = new List<Vector2>();
        for (int y_off = 0; y_off < size.y; y_off++)
        {
            for (int x_off = 0; x_off < size.x; x_off++)
            {
                tiles.Add(new Vector2(bottomLeft.x + x_off, bottomLeft.y + y_off));
            }
        }
        return tiles;
    }

    Material highlight;
    /// <summary>
    /// Loads the highlight material on first use and caches it. Setting sharedMaterial changes the
    /// material for the renderer without making a per-object copy.
    /// </summary>
    public void Highlight(bool enabled)
    {
        if (highlight == null)
        {
            highlight = (Material)Resources.Load("Textures/MatRedTransparent");
        }
        if (enabled)
        {
            GetComponent<SpriteRenderer>().sharedMaterial = highlight;
        }
        else
        {
            GetComponent<SpriteRenderer>().sharedMaterial = Game.current.Map().OutdoorMaterial;
        }
    }

    /// <summary>
    /// Rounds the position to the nearest tile and returns null for positions outside the map.
    /// </summary>
    public static RoadNode At(Vector2 mapPosition)
    {
        if (mapPosition.IsValidMapPosition())
        {
            return Game.current.Map().roadNodes[(int)Mathf.Round(mapPosition.y)][(int)Mathf.Round(mapPosition.x)] as RoadNode;
        }
        return null;
    }

    GameObject IJsonSaveable.gameObject { get { return this.gameObject; } }
}
