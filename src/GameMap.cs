using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using TerrainTools;

/// <summary>
/// The map of tiles: its layers (each a mesh of tiles), the cells agents and pathfinders read, what
/// stands on each cell (objects, roads, zones), the pathfinders, and the terrain and zone tools.
/// Sits on a child of the Game object; Setup builds it for a new game or from a saved one.
/// </summary>
public class GameMap : MonoBehaviour
{
    /// <summary>
    /// Where the data assets are loaded from, below Resources/.
    /// </summary>
    public static string MATERIALS_FOLDER = "ConstructionMaterials";
    public static string TERRAIN_TOOLS_FOLDER = "TerrainTools";
    public static string ZONE_TOOLS_FOLDER = "ZoneTools";

    private static readonly string[] LAYER_NAMES = { "BASE", "INDOORS", "WALLS", "ZONES", "UNDERGROUND", "DEBUG", "OVERLAYS" };

    /// <summary>
    /// Next id of a FlowFieldSet, unique in the session.
    /// </summary>
    public static int flowfieldAutoIncrement = 1;

    public Material OutdoorMaterial;
    public Material IndoorMaterial;
    public Material UnlitDefaultMaterial;
    public Material IndoorObjectMaterial;
    public Material OutdoorParticleMaterial;

    [NonSerialized] public List<GameMapLayer> layers = new List<GameMapLayer>();
    /// <summary>
    /// Indexed [y][x], like the layers' tile grids.
    /// </summary>
    [NonSerialized] public PlaceableObject[][] placeableObjects;
    [NonSerialized] public RoadNode[][] roadNodes;
    /// <summary>
    /// Indexed [x][y], unlike placeableObjects and roadNodes.
    /// </summary>
    [NonSerialized] public Zone[][] zonedTiles;
    [NonSerialized] public List<Zone> zones = new List<Zone>();
    /// <summary>
    /// Indexed [x, y]; the information objects give passengers, and how pleasant each cell is.
    /// </summary>
    [NonSerialized] public float[,] informationEffect;
    [NonSerialized] public float[,] environmentEffect;
    [NonSerialized] public float informationEffectLastUpdate;
    [NonSerialized] public float environmentEffectLastUpdate;

    [NonSerialized] public TileCache tileCache;
    [NonSerialized] public Pathfinder pathfinder;
    [NonSerialized] public FlowFieldPathfinder pathfinderFlow;
    [NonSerialized] public VehiclePathfinder vehiclePathfinder;
    [NonSerialized] public List<TechTreeLevel> TechTreeLevels = new List<TechTreeLevel>();
    [NonSerialized] public List<Action> onModified = new List<Action>();

    [NonSerialized] public Dictionary<string, TerrainTool> _terrainTools = new Dictionary<string, TerrainTool>();
    [NonSerialized] public TerrainTool activeTool;

    /// <summary>
    /// Indexed [y][x].
    /// </summary>
    private Cell[][] cells;
    private bool batchCellUpdate;
    private HashSet<Cell> changedCells = new HashSet<Cell>();
    private List<GameMapLayer> allLayers = new List<GameMapLayer>();
    private HashSet<Vector2> dividerTiles = new HashSet<Vector2>();
    private int dividerTilesFrame = -1;

    void Awake()
    {
        // Materials not set in the inspector are plain ones.
        if (OutdoorMaterial == null) OutdoorMaterial = new Material(Shader.Find("Sprites/Diffuse"));
        if (IndoorMaterial == null) IndoorMaterial = new Material(Shader.Find("Sprites/Diffuse"));
        if (UnlitDefaultMaterial == null) UnlitDefaultMaterial = new Material(Shader.Find("Sprites/Default"));
        if (IndoorObjectMaterial == null) IndoorObjectMaterial = new Material(Shader.Find("Sprites/Diffuse"));
        if (OutdoorParticleMaterial == null) OutdoorParticleMaterial = new Material(Shader.Find("Particles/Additive"));
        // The layers exist, empty, from the start: the placement indicator and the debug view take
        // theirs before the game sets the map up. The materials and the vehicle pathfinder are there
        // before a save's tiles and vehicles are read.
        if (Game.current != null && Game.current.Map() == this)
        {
            if (Game.current.ConstructionMaterials.Count == 0)
            {
                Game.current.ConstructionMaterials = Resources.LoadAll<ConstructionMaterial>(MATERIALS_FOLDER).ToList();
            }
            vehiclePathfinder = new VehiclePathfinder();
            InitializeLayers(null);
        }
    }

    void Update()
    {
        if (tileCache != null) tileCache.Update();
        if (pathfinderFlow != null) pathfinderFlow.Update();
    }

    /// <summary>
    /// Builds the map for Game.current's size: a new one of grass when state is null, else the saved
    /// one (whose tileCache the caller has already handed over).
    /// </summary>
    public void Setup(GameState state)
    {
        Game game = Game.current;
        int w = game.size_x, h = game.size_y;
        LoadTools();

        cells = new Cell[h][];
        placeableObjects = new PlaceableObject[h][];
        roadNodes = new RoadNode[h][];
        for (int y = 0; y < h; y++)
        {
            cells[y] = new Cell[w];
            for (int x = 0; x < w; x++)
            {
                cells[y][x] = new Cell(this, x, y);
            }
            placeableObjects[y] = new PlaceableObject[w];
            roadNodes[y] = new RoadNode[w];
        }
        zonedTiles = new Zone[w][];
        for (int x = 0; x < w; x++)
        {
            zonedTiles[x] = new Zone[h];
        }
        informationEffect = new float[w, h];
        environmentEffect = new float[w, h];
        informationEffectLastUpdate = environmentEffectLastUpdate = Time.time;
        zones = (state != null && state.zones != null) ? state.zones : new List<Zone>();
        changedCells.Clear();
        activeTool = null;

        if (state == null || tileCache == null) tileCache = new TileCache();
        pathfinder = new Pathfinder();
        pathfinderFlow = new FlowFieldPathfinder();
        // Vehicles read from a save take the vehicle pathfinder in their Awake, before Setup.
        if (vehiclePathfinder == null) vehiclePathfinder = new VehiclePathfinder();

        InitializeLayers(state);

        if (state == null)
        {
            FillWithGrass();
        }
        else
        {
            // The cells get their walking, driving and indoor values back from the finished tiles,
            // ground first so walls and floors override it.
            for (int n = GameMapLayer.BASE; n <= GameMapLayer.WALLS; n++)
            {
                foreach (GameTile tile in layers[n].AllTiles)
                {
                    if (tile.IsBuilt()) tile.SetCellData();
                }
            }
            foreach (Zone zone in zones)
            {
                foreach (Vector2 v in zone.coordinates)
                {
                    zonedTiles[(int)v.x][(int)v.y] = zone;
                }
                zone.GenerateFlowfield();
                zone.CalibrateTextAgain();
                if (zone is IAssignable) Game.current.assignments.Register(zone as IAssignable);
            }
        }
    }

    /// <summary>
    /// Makes the layer objects the first time, then (re)fills each layer in turn, for a new map or
    /// from the save. A layer joins the list only when its turn comes, so a loaded ground tile that
    /// reloads does not reach the walls layer above it, which is still to be filled.
    /// </summary>
    private void InitializeLayers(GameState state)
    {
        if (allLayers.Count == 0)
        {
            for (int n = 0; n < Game.current.numLayers; n++)
            {
                GameMapLayer layer = new GameMapLayer(n);
                layer.gameObject = new GameObject(n + " - " + LAYER_NAMES[n]);
                layer.gameObject.transform.SetParent(transform, false);
                layer.gameObject.AddComponent<TileMesh>();
                allLayers.Add(layer);
            }
        }
        layers = new List<GameMapLayer>();
        foreach (GameMapLayer layer in allLayers)
        {
            TileMesh mesh = layer.gameObject.GetComponent<TileMesh>();
            foreach (MeshSector sector in mesh.mesh_sectors)
            {
                Destroy(sector.gameObject);
            }
            mesh.mesh_sectors.Clear();
            layers.Add(layer);
            layer.InitializeTerrain(layer.gameObject, state);
        }
    }

    /// <summary>
    /// Makes the terrain tools (one per material of a generic tool config, else one per config) and
    /// a zone tool per zone type; once per scene.
    /// </summary>
    private void LoadTools()
    {
        if (_terrainTools.Count > 0)
        {
            return;
        }
        foreach (TerrainToolConfig config in Resources.LoadAll<TerrainToolConfig>(TERRAIN_TOOLS_FOLDER))
        {
            if (config.ConstructionMaterials.Count == 0)
            {
                AddTool(TerrainTool.Create(config));
            }
            foreach (ConstructionMaterial material in config.ConstructionMaterials)
            {
                AddTool(TerrainTool.Create(config, material));
            }
        }
        foreach (ZoneToolConfig config in Resources.LoadAll<ZoneToolConfig>(ZONE_TOOLS_FOLDER))
        {
            // Zone tools have their own menu (UIModal_Zones), not the tile bar.
            ZoneTool tool = ZoneTool.Create(config);
            tool.userVisible = false;
            AddTool(tool);
        }
    }

    private void AddTool(TerrainTool tool)
    {
        _terrainTools[tool.name] = tool;
    }

    /// <summary>
    /// A new map is grass all over, when the Grass material exists.
    /// </summary>
    private void FillWithGrass()
    {
        if (ConstructionMaterial.Find("Grass") == null)
        {
            return;
        }
        GameMapLayer ground = layers[GameMapLayer.BASE];
        ground.TileMesh().DisableCommitMode();
        for (int y = 0; y < Game.current.size_y; y++)
        {
            for (int x = 0; x < Game.current.size_x; x++)
            {
                GameTile tile = new GameTile("Grass", x, y);
                ground.AddTile(tile, false);
                tile.Reload(true);
                tile.SetCellData();
            }
        }
        ground.TileMesh().EnableCommitMode();
    }

    /// <summary>
    /// The tiles of every layer, for saving; the debug layer is not saved.
    /// </summary>
    public GameTile[][] tiles
    {
        get
        {
            return layers.Select(l => l.layerNumber == GameMapLayer.DEBUG ? null : l.AllTiles.ToArray()).ToArray();
        }
    }

    public Cell GetCell(int x, int y)
    {
        if (cells == null || x < 0 || y < 0 || y >= cells.Length || x >= cells[y].Length)
        {
            return null;
        }
        return cells[y][x];
    }

    public Cell GetCell(Vector2 position)
    {
        return GetCell(Mathf.FloorToInt(position.x), Mathf.FloorToInt(position.y));
    }

    public bool IsProperty(Cell.Property property, int x, int y)
    {
        Cell cell = GetCell(x, y);
        return cell != null && cell.IsProperty(property);
    }

    public bool IsProperty(Cell.Property property, Vector2 position)
    {
        Cell cell = GetCell(position);
        return cell != null && cell.IsProperty(property);
    }

    public bool IsWalkable(int x, int y)
    {
        return IsProperty(Cell.Property.Walkable, x, y);
    }

    public bool IsWalkable(Vector2 position)
    {
        return IsProperty(Cell.Property.Walkable, position);
    }

    public void Set(Vector2 position, Cell.Property property, bool value)
    {
        Set(position, property, value ? 0f : 1f);
    }

    /// <summary>
    /// Writes a raw value: 0 gives the cell the property, 1 takes it away; for buffSpeed, the speed
    /// factor.
    /// </summary>
    public void Set(Vector2 position, Cell.Property property, float value)
    {
        Cell cell = GetCell(position);
        if (cell != null && cell.SetPropertyRaw(property, value) && property == Cell.Property.Walkable)
        {
            CellChanged(cell);
        }
    }

    public void SetMulti(List<Vector2> positions, Cell.Property property, bool value)
    {
        foreach (Vector2 position in positions)
        {
            Set(position, property, value);
        }
    }

    /// <summary>
    /// Adds to (or with a negative amount, takes from) the cost of walking or driving through the
    /// cell.
    /// </summary>
    public void ChangeCost(Vector2 position, Cell.Property property, int amount)
    {
        Cell cell = GetCell(position);
        if (cell != null)
        {
            cell.ChangeCost(property, amount);
            if (property == Cell.Property.Walkable) CellChanged(cell);
        }
    }

    /// <summary>
    /// While on, changed cells are collected, and the flow fields around them are repaired together
    /// when it is turned off.
    /// </summary>
    public void SetBatchCellUpdate(bool enabled)
    {
        batchCellUpdate = enabled;
        if (!enabled)
        {
            foreach (Cell cell in changedCells)
            {
                pathfinderFlow.TileChanged(cell);
            }
            changedCells.Clear();
        }
    }

    private void CellChanged(Cell cell)
    {
        if (batchCellUpdate) changedCells.Add(cell);
        else pathfinderFlow.TileChanged(cell);
    }

    /// <summary>
    /// Marks cells as under construction (or under underground construction) while a project holds
    /// them.
    /// </summary>
    public void Lock(List<Vector2> positions, bool isUnderground)
    {
        SetMulti(positions, isUnderground ? Cell.Property.PendingUndergroundConstruction : Cell.Property.PendingConstruction, true);
    }

    public void Unlock(List<Vector2> positions, bool isUnderground = false)
    {
        SetMulti(positions, isUnderground ? Cell.Property.PendingUndergroundConstruction : Cell.Property.PendingConstruction, false);
    }

    public void Unlock(Vector2 position, bool isUnderground = false)
    {
        Set(position, isUnderground ? Cell.Property.PendingUndergroundConstruction : Cell.Property.PendingConstruction, false);
    }

    public void SetModified()
    {
        foreach (Action action in onModified.ToList())
        {
            action();
        }
    }

    public PlaceableObject FindObjectAt(Vector2 position)
    {
        int x = Mathf.FloorToInt(position.x), y = Mathf.FloorToInt(position.y);
        if (placeableObjects == null || x < 0 || y < 0 || y >= placeableObjects.Length || x >= placeableObjects[y].Length)
        {
            return null;
        }
        return placeableObjects[y][x];
    }

    /// <summary>
    /// True where an object stands.
    /// </summary>
    public static bool isPlaceable(Vector2 position)
    {
        return Game.current.Map().FindObjectAt(position) != null;
    }

    /// <summary>
    /// Secure (airside) cells are those of the sectors TileCache found secure.
    /// </summary>
    public bool IsSecure(Vector2 position)
    {
        Sector sector = Sector.At(position);
        return sector != null && sector.isSecure;
    }

    /// <summary>
    /// The cells of the objects one passes to go between the secure and the public side: outdoor
    /// gates in fences and security scanners. Worked out again each frame it is asked for.
    /// </summary>
    public HashSet<Vector2> SecureAreaDividerTiles
    {
        get
        {
            if (dividerTilesFrame != Time.frameCount && placeableObjects != null)
            {
                HashSet<Vector2> found = new HashSet<Vector2>();
                for (int y = 0; y < placeableObjects.Length; y++)
                {
                    for (int x = 0; x < placeableObjects[y].Length; x++)
                    {
                        PlaceableObject po = placeableObjects[y][x];
                        if (po != null && (po.name.Contains("Outdoor Gate") || po.name.Contains("金属探测器") || po.name.Contains("人体扫描仪")))
                        {
                            found.Add(new Vector2(x, y));
                        }
                    }
                }
                dividerTiles = found;
                dividerTilesFrame = Time.frameCount;
            }
            return dividerTiles;
        }
    }

    public List<Zone> ZonesByType(Zone.ZoneType type)
    {
        return zones.Where(z => z != null && z.type == type).ToList();
    }

    public void AddZone(Zone zone)
    {
        if (!zones.Contains(zone))
        {
            zones.Add(zone);
            // A zone that takes assignments (a kitchen) is offered in the assignment editor.
            if (zone is IAssignable) Game.current.assignments.Register(zone as IAssignable);
        }
    }

    public void RemoveZone(Zone zone)
    {
        zones.Remove(zone);
        if (zone is IAssignable) Game.current.assignments.Deregister(zone as IAssignable);
    }

    /// <summary>
    /// The raw value of a property on every cell, indexed [y][x], for the debug overlay.
    /// </summary>
    public float[][] MatrixTileProperty(Cell.Property property)
    {
        float[][] matrix = new float[cells.Length][];
        for (int y = 0; y < cells.Length; y++)
        {
            matrix[y] = new float[cells[y].Length];
            for (int x = 0; x < cells[y].Length; x++)
            {
                matrix[y][x] = cells[y][x].GetPropertyRaw(property);
            }
        }
        return matrix;
    }

    public void EnableCommitMode()
    {
        layers.ForEach(l => l.TileMesh().EnableCommitMode());
    }

    public void DisableCommitMode()
    {
        layers.ForEach(l => l.TileMesh().DisableCommitMode());
    }

    /// <summary>
    /// Whether flights can come: the airport needs a runway, a gate, Ticketing and Security zones,
    /// and every zone must meet its requirements. errors gets what is missing.
    /// </summary>
    public bool CanBeOpened(ref List<string> errors)
    {
        errors = new List<string>();
        if (Game.current.Runways_All.Count == 0) errors.Add("Requires a runway");
        if (Game.current.AircraftGate_All.Count == 0) errors.Add("Requires an aircraft gate");
        if (ZonesByType(Zone.ZoneType.Ticketing).Count == 0) errors.Add("Requires a Ticketing zone");
        if (ZonesByType(Zone.ZoneType.Security).Count == 0) errors.Add("Requires a Security zone");
        foreach (Zone zone in zones)
        {
            if (zone != null && !zone.MeetsRequirements()) errors.Add(zone.DisplayName() + " zone does not meet its requirements");
        }
        errors = errors.Distinct().ToList();
        return errors.Count == 0;
    }

    public TerrainTool GetTerrainTool(string name)
    {
        TerrainTool tool;
        if (_terrainTools.TryGetValue(name, out tool))
        {
            return tool;
        }
        return null;
    }

    /// <summary>
    /// Puts the tool in the player's hand (null drops it); the terrain mouse starts validating the
    /// grid for it.
    /// </summary>
    public void SetDrawObject(TerrainTool tool)
    {
        activeTool = tool;
        TerrainToolMouse mouse = FindObjectOfType<TerrainToolMouse>();
        if (mouse != null && mouse.isActiveAndEnabled)
        {
            mouse.OnSelectTool(tool);
        }
    }

    public bool IsDrawMode()
    {
        return activeTool != null;
    }
}
