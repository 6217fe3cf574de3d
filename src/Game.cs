/*
 * Runs one airport session as a scene component that publishes itself through the static
 * Game.current. Awake reads the pending startup specs, sizes the map from them and builds the
 * shared helpers and quadtrees. Start then either draws a new starting map or loads a save file,
 * and only after that sets isLoaded and starts the zone-check coroutine. Each frame, Update
 * refreshes satisfaction, ticks every live agent and, when due, starts an autosave. The autosave
 * writes to a temporary file, rotates the numbered backups and then renames the new save into the
 * first backup slot.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;

public class Game : MonoBehaviour
{
    public Font GameFont;
    public UIGlobalSettings globalGameSettings;
    public UINewGame newGameDialog;
    public UIGraphicsSettings videoSettingsDialog;
    [HideInInspector]
    public SFX sfx;
    public Texture2D tileAtlas;
    [HideInInspector]
    public FlightScheduler flightScheduler;
    [HideInInspector]
    public GameMoney _money;
    [HideInInspector]
    public FlowFieldMovement _flowfield_movement;
    public int tileResolution;
    public Spawner spawner;
    public ObjectPool objectPool;
    public ObjectCache objectCache;
    public GameTimer timer;
    [HideInInspector]
    public ConveyorNetwork2 c2;
    [HideInInspector]
    public BresenhamLine bresenhamLine;
    [NonSerialized] public bool bInstantBuild;
    public CooperativeAstar.ReservationTable reservationTableA3D;
    public CooperativeAstar.Map astarMap;
    [HideInInspector]
    public FoodManager foodManager;
    [HideInInspector]
    public SupplyController supplies;
    public FunctionalObjectManager functionalObjectManager;
    [HideInInspector]
    public AirportSatisfaction satisfaction;
    public AssignableObjectManager assignableObjectManager;
    /// <summary>
    /// Awake fills this with a new instance; it is a separate field from assignableObjectManager
    /// above, which is set from the inspector.
    /// </summary>
    [HideInInspector]
    public AssignableObjectManager assignments;
    public DirtyFloorManager dirtyFloorManager;
    public Lightning Weather_Lightning;
    [HideInInspector]
    public Wind wind;
    public GameEvent broadcast;
    public TodoList todoList;
    public Weather_Precipitation Weather_Precipitation;
    public WallPolygons WallPolygons_WallInstance;
    public WallPolygons WallPolygons_FenceInstance;
    public GameObject UIModal_activePanel;
    public UnityEngine.UI.Button UIModal_SelectedButton;
    /// <summary>
    /// Awake sets this to false, and Start sets it to true only after the map has been drawn or the
    /// save file loaded.
    /// </summary>
    public static bool isLoaded = false;
    public static bool isQuitting = false;

    private GameMap _map;
    private int _width;
    private int _height;
    public GameObject RoadNodeContainer = null;

    public static bool Autosave_Enabled = false;
    /// <summary>
    /// Update multiplies this by autosave_minutes_to_seconds, so an interval of 5 puts the next
    /// autosave 300 realtime seconds later.
    /// </summary>
    public static int Autosave_Interval; // minutes
    public static int autosave_minutes_to_seconds = 60;
    /// <summary>
    /// With a limit of 3, backups are kept as name.as0, name.as1 and name.as2, where as0 is the
    /// newest.
    /// </summary>
    private int autosave_limit = 3;
    /// <summary>
    /// Measured against Time.realtimeSinceStartup, so it keeps counting while game speed is paused.
    /// </summary>
    public float nextAutosaveAt = 0f;
    /// <summary>
    /// Set when a file is loaded and on every Save; autosaving is skipped while this is null or
    /// empty.
    /// </summary>
    public string autosavePath;
    /// <summary>
    /// Holds the running autosave coroutine; while it is non-null, AutosaveTheGame starts no second
    /// one.
    /// </summary>
    private Coroutine autosaving;
    private GameObject autosaveDialog;
    [HideInInspector]
    public TaskManager tasks;


    public string version
    {
        get { return BuildDate.ToString(null); }
    }

    public string sizeString
    {
        get { return size_x + " x " + size_y; }
    }

    /// <summary>
    /// Forwards the message to broadcast only when one is assigned, and does nothing otherwise.
    /// </summary>
    public void OnEvent(object sender, string message, object context = null)
    {
        if (broadcast != null)
        {
            broadcast.Invoke(sender, message, context);
        }
    }

    /// <summary>
    /// These defaults are replaced in Awake by the truncated MapSize from GameSpecs.
    /// </summary>
    [NonSerialized]
    public int size_x = 150;
    [NonSerialized]
    public int size_y = 100;
    [NonSerialized]
    public int numLayers = 7;
    public float tileSize = 1f;
    [HideInInspector]
    public List<string> GameSaveVersions = new List<string>();
    [HideInInspector]
    public List<Prefab> prefabs = new List<Prefab>();
    [HideInInspector]
    public List<Agent.BaseAgent> agents = new List<Agent.BaseAgent>();
    [HideInInspector]
    public List<Agent.Passenger> passengers = new List<Agent.Passenger>();
    [HideInInspector]
    public List<Agent.BaseAgent> staff = new List<Agent.BaseAgent>();
    [HideInInspector]
    public List<GameObject> objects = new List<GameObject>();
    [HideInInspector]
    public List<Agent.Aircraft> aircraft_on_tarmac = new List<Agent.Aircraft>();
    [HideInInspector]
    public Dictionary<int, GamedayReportingData> GameReports = new Dictionary<int, GamedayReportingData>();
    [HideInInspector]
    public List<SmartQueueGeometry> smartQueueGeometry = new List<SmartQueueGeometry>();
    public Dictionary<SmartQueue, List<SmartQueueManager>> SmartQueueManagers = new Dictionary<SmartQueue, List<SmartQueueManager>>();
    public Queue<TechTreeLevel> TechTreeLevel_ResearchQueue = new Queue<TechTreeLevel>();
    [HideInInspector]
    public List<ConstructionProject> ConstructionProjects = new List<ConstructionProject>();
    [NonSerialized]
    public List<ConstructionMaterial> ConstructionMaterials = new List<ConstructionMaterial>();
    public List<AircraftGate> AircraftGate_All = new List<AircraftGate>();
    public Dictionary<Vector2, AttachToWall> AttachToWall_index = new Dictionary<Vector2, AttachToWall>();
    public List<AttachToWall> AttachToWall_All = new List<AttachToWall>();
    public Dictionary<Vector2, ConstructionIndicator> ConstructionIndicators_activeIndicators = new Dictionary<Vector2, ConstructionIndicator>();
    public Dictionary<Vector2, ConstructionIndicator> ConstructionIndicators_undergroundIndicators = new Dictionary<Vector2, ConstructionIndicator>();
    [HideInInspector]
    public List<Airline> airlines = new List<Airline>();
    public AnimationCurve airlineConcernNegative;
    [HideInInspector]
    public Dictionary<string, AttenuationCurve> attenuationCurves = new Dictionary<string, AttenuationCurve>();
    public Dictionary<int, Sector> Sectors_ByID = new Dictionary<int, Sector>();
    public Dictionary<Agent.VehicleMovement.AdjacentDiagonalsKey, List<RoadNode>> VehicleMovement_cached_DiagonAdjacents = new Dictionary<Agent.VehicleMovement.AdjacentDiagonalsKey, List<RoadNode>>();
    public List<RoadNode> RoadNodes_All = new List<RoadNode>();
    public List<Runway> Runways_All = new List<Runway>();

    public UnityEngine.UI.Text txtPassengerSatisfaction;
    public UnityEngine.UI.Text txtAirlineSatisfaction;
    public float ScrollCoefficient = 1f;
    [NonSerialized]
    public bool USE_FLOWFIELDS = true;

    public static Vector2 MAP_SIZE_MEDIUM = new Vector2(160, 120);

    public static Vector2 MAP_SIZE_LARGE = new Vector2(200, 160);

    public static Vector2 MAP_SIZE_EXTRALARGE = new Vector2(250, 200);
    
    /// <summary>
    /// Game minute at which validateZones starts its next pass; it starts at 0, so the first pass
    /// runs on the first frame.
    /// </summary>
    public int nextZonesValidation;

    public void Awake()
    {
        // This must come first, because the quadtree constructors below read the map size through
        // Game.current.
        Game.current = this;
        GameSpecs = GameLoader.NextGameStartupData;

        // if we're loading the Game scene in editor, use the GameLoader defaults
        if (GameSpecs.MapSize == Vector2.zero && GameSpecs.filename == null && Application.isEditor)
        {
            GameSpecs = GameLoader.GetDefault();
        }

        // The cast truncates the value, so a MapSize of (160, 120) becomes 160 by 120 tiles.
        this.size_x = (int)GameSpecs.MapSize.x;
        this.size_y = (int)GameSpecs.MapSize.y;

        isLoaded = false;
        if (Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor)
        {
            // On other platforms the coefficient stays at 1.
            this.ScrollCoefficient = 25f;
        }
        this._money = GetComponent<GameMoney>();
        this._map = GetComponentInChildren<GameMap>();
        this._flowfield_movement = GetComponent<FlowFieldMovement>();
        this._PlacementIndicator = ui.GetComponent<PlacementIndicator>();
        this.sfx = GetComponent<SFX>();
        this.RoadNodeContainer = GameObject.Find("RoadNodes Container");
        this.flightScheduler = new FlightScheduler();
        this.tasks = new TaskManager();
        this.bresenhamLine = new BresenhamLine();
        this.bresenhamLine.game = this;
        this.foodManager = new FoodManager();
        this.foodManager.InitFoods();
        this.supplies = new SupplyController();
        this.reservationTableA3D = new CooperativeAstar.ReservationTable();
        this.satisfaction = new AirportSatisfaction();
        this.c2 = new ConveyorNetwork2();
        this.assignments = new AssignableObjectManager();
        // Each AttenuationCurve asset is keyed by its asset name; if two assets share a name, the
        // one loaded later replaces the earlier one.
        foreach (var curve in Resources.LoadAll<AttenuationCurve>("AttenuationCurves"))
        {
            this.attenuationCurves[curve.name] = curve;
        }
        // Static values survive scene loads, so these are reset here before the new session uses
        // them.
        UndergroundLayer.onToggle = null;
        UndergroundLayer.isActive = false;
        AkSoundEngine.StopAll();
        AudioAmbience.Restart();
        GUID.Restart();
        TechTreeLevel.LoadAll();
        UIPricing.SetDefaults();
        // Both trees cover the rectangle from (0,0) to (size_x, size_y) in tile units.
        this.agentTree = new QuadTrees.QuadTree<Agent.BaseAgent>(15, 0f, 0f, (float)Game.current.size_x, (float)Game.current.size_y);
        this.smartObjTree = new QuadTrees.QuadTree<SmartObject>(15, 0f, 0f, (float)Game.current.size_x, (float)Game.current.size_y);
        Airline.LoadAll();

        GameTimer.instance.DailyMidnightUpdates.Add(GarbageZone.CheckSpawnTruck2);
        GameTimer.instance.HourlyUpdates.Add(VendingMachine.RunHourly);
        GameTimer.instance.HourlyUpdates.Add(RetailCashRegister.RunHourly);
    }

    /// <summary>
    /// Unity runs Start after every Awake, so Game.current and the helpers created there already
    /// exist.
    /// </summary>
    public void Start()
    {
        globalGameSettings.Init();
        newGameDialog.Init();
        videoSettingsDialog.Init();

        // if we're NOT the first scene to be loaded, hide the EA main screen
        if (GameLoader.LoadCount > 1)
        {
            GameObject early_access = GameObject.Find("UI/Early Access Overview");
            if (early_access != null)
            {
                early_access.SetActive(false);
            }
        }

        if (GameSpecs.filename == null || GameSpecs.filename == string.Empty || GameSpecs.filename == string.Empty)
        {
            NewGame();
        }
        else
        {
            GameSerializer.Load(GameSpecs.filename);
            // Autosaves are written next to the loaded file, using its base name.
            autosavePath = GameSpecs.filename;
            // The first autosave after loading therefore comes one full interval later.
            this.ResetAutosaveTimer();
        }

        Game.isLoaded = true;
        // This coroutine loops for the life of this component.
        this.StartCoroutine(validateZones());
    }

    /// <summary>
    /// Draws a starting map: it copies the option flags, sets up the map, draws the entrance road
    /// and four terrain zones, sets the opening balance, then syncs the tile cache and pathfinder
    /// before OnGameReady.
    /// </summary>
    private void NewGame()
    {
        var t1 = Time.realtimeSinceStartup;

        isSandbox = GameSpecs.isSandbox;
        isEventsOn = GameSpecs.isEventsOn;
        isTutorialOn = GameSpecs.isTutorialOn;
        isWeatherOn = GameSpecs.isWeatherOn;

        // Setup the default map
        this.Map().Setup(null);
        
        // Every layer's commit mode is off while the road and zones are drawn and is turned back
        // on once they are done.
        Game.current.Map().layers.ForEach(e => e.TileMesh().DisableCommitMode());

        // build the main entrance
        RoadNode.DrawImmutableRoad(1);

        // Read as (width, height) and (x, y), the four zones stack along y without gaps:
        // Deliveries covers 3–10, Pickups 11–13, Dropoffs 14–33 and Garbage 34–41.
        var terrain_tool = Map().GetTerrainTool("Deliveries");
        terrain_tool.SetSize(4, 8);
        terrain_tool.SetPosition(2, 3);
        terrain_tool.Draw();

        terrain_tool = Map().GetTerrainTool("Garbage");
        terrain_tool.SetSize(2, 8);
        terrain_tool.SetPosition(2, 34);
        terrain_tool.Draw();

        terrain_tool = Map().GetTerrainTool("Dropoffs");
        terrain_tool.SetSize(2, 20);
        terrain_tool.SetPosition(2, 14);
        terrain_tool.Draw();

        terrain_tool = Map().GetTerrainTool("Pickups");
        terrain_tool.SetSize(8, 3);
        terrain_tool.SetPosition(2, 11);
        terrain_tool.Draw();

        // A blank-slate game starts with 1,000,000; any other game starts with 250,000 and also
        // gets the __Procedural1Gate step.
        if (GameSpecs.isBlankSlate)
        {
            current._money.current_balance = 1000000d;
        }
        else
        {
            current._money.current_balance = 250000d;

            Util.__Procedural1Gate();
        }

        Game.current.Map().layers.ForEach(e => e.TileMesh().EnableCommitMode());
        // Both caches are refreshed after all drawing is finished, so they see the completed
        // starting layout.
        _map.tileCache.Sync(new SectorsRebuildRequest());
        _map.pathfinder.ResetCache(true);

        OnGameReady();
        
        // The timing line is logged only in development builds.
        if (Debug.isDebugBuild) Debug.Log(
            "Created new game: " + size_x + "x" + size_y + "=" +
            size_x * size_y + " tiles in " +
            ((Time.realtimeSinceStartup - t1) * 1000f) +
            " ms [realtime: " + Time.realtimeSinceStartup + "]"
        );
    }

    /// <summary>
    /// NewGame calls this as its last step; the UI scale comes from the "ui_scale" player
    /// preference, which defaults to 3.
    /// </summary>
    public void OnGameReady()
    {
        Spawner.instance.Redraw();
        WallPolygons.ResetAll();
        Camera.main.gameObject.GetComponent<CameraZoom>().ResetMaxZoom();
        GameTimer.instance.PositionLights();
        this.ui.EnableDefault();
        Util.SetUIScale(UnityEngine.PlayerPrefs.GetInt("ui_scale", 3));
    }

    void Update()
    {
        satisfaction.Update();

        // Count is read again on every pass, and null agents or agents with a null SMR are
        // skipped, not removed.
        for (int a = 0; a < this.agents.Count; a++)
        {
            if (agents[a] == null || agents[a].SMR == null)
            {
                continue;
            }
            this.agents[a].Tick();
        }

        if (Game.Autosave_Enabled && !string.IsNullOrEmpty(this.autosavePath) && Time.realtimeSinceStartup > this.nextAutosaveAt)
        {
            // The next due time is set before the save starts, so if a save is still running and
            // this one is ignored, the timer still moves on by one interval.
            this.nextAutosaveAt = Time.realtimeSinceStartup + (Game.Autosave_Interval * autosave_minutes_to_seconds);
            this.AutosaveTheGame();
        }
    }

    public void ResetAutosaveTimer()
    {
        this.nextAutosaveAt = Time.realtimeSinceStartup + (Game.Autosave_Interval * autosave_minutes_to_seconds);
    }

    private void AutosaveTheGame()
    {
        if (this.autosaving == null)
        {
            this.autosaving = this.StartCoroutine(this.Autosave_Procedure());
        }
    }

    /// <summary>
    /// For an autosavePath of saves/My.airport, the new save goes to saves/&lt;guid&gt; first, then
    /// as1 moves to as2, as0 moves to as1, and the temporary file becomes saves/My.as0.airport.
    /// </summary>
    private IEnumerator Autosave_Procedure()
    {
        if (this.autosaveDialog == null)
        {
            // The dialog is created once and reused; each run only shows and hides it.
            this.autosaveDialog = (GameObject)GameObject.Instantiate(Resources.Load("UI/StyledText"), null);
            this.autosaveDialog.transform.SetParent(GameObject.Find("UI").transform, false);
            this.autosaveDialog.transform.SetAsLastSibling();
        }
        var text = this.autosaveDialog.GetComponentInChildren<UnityEngine.UI.Text>(true);
        text.fontSize = 28;

        // Backup names are built in the folder of autosavePath from its base name, so they never
        // equal autosavePath itself, whatever its extension or case.
        var name = Path.GetFileNameWithoutExtension(this.autosavePath);
        var dir = Path.GetDirectoryName(this.autosavePath) ?? string.Empty;
        var temp_autofile = Path.Combine(dir, Guid.NewGuid().ToString());
        var autofile0 = Path.Combine(dir, name + ".as0.airport");

        try
        {
            this.autosaveDialog.gameObject.SetActive(true);
            text.text = "Autosaving\n" + Path.GetFileName(autofile0);

            // Waiting one frame lets the UI draw the dialog before the save work starts.
            yield return null;

            System.GC.Collect();
            if (String.IsNullOrEmpty(temp_autofile)) { throw new Exception("Path is empty [1]"); }

            GameSerializer.Save(temp_autofile, false);

            // The loop counts down so each file moves into a slot that has already been emptied;
            // with a limit of 3 it runs for i = 2, then i = 1, and the oldest backup is deleted.
            for (var i = this.autosave_limit - 1; i > 0; i--)
            {
                var from = Path.Combine(dir, name + ".as" + (i - 1) + ".airport");
                var to = Path.Combine(dir, name + ".as" + i + ".airport");
                if (File.Exists(from))
                {
                    if (File.Exists(to)) { File.Delete(to);  }
                    File.Move(from, to);
                }
            }

            // File.Move fails if the target exists, but whenever as0 existed the i = 1 step has
            // already moved it to as1.
            File.Move(temp_autofile, autofile0);
        }
        finally
        {
            this.autosaveDialog.gameObject.SetActive(false);
            this.autosaving = null;
        }
    }

    public static Game Instance()
    {
        return Game.current;
    }

    public UIManager ui;
    public QuadTrees.QuadTree<Agent.BaseAgent> agentTree;
    public QuadTrees.QuadTree<SmartObject> smartObjTree;

    /// <summary>
    /// Returns the tile centre when offset is 0.5: tile (3, 4) with tileSize 1 and the transform at
    /// the origin gives (3.5, 4.5). An infinite zhint keeps the transform's z.
    /// </summary>
    public Vector3 GameToWorldCoords(Vector2 coords, float offset = 0.5f, float zhint = Mathf.Infinity)
    {
        var x = (coords.x + offset) * tileSize + transform.position.x;
        var y = (coords.y + offset) * tileSize + transform.position.y;
        var z = (zhint == Mathf.Infinity) ? transform.position.z : zhint;
        return new Vector3(x, y, z);
    }

    /// <summary>
    /// Values within float tolerance of a whole number snap to it, so 3.9999999 becomes 4 and not
    /// 3; other values are floored, so 3.7 becomes 3.
    /// </summary>
    public Vector2 WorldToGameCoords(Vector3 coords)
    {
        var px = (float)Mathf.Round(coords.x);
        var py = (float)Mathf.Round(coords.y);
        return new Vector2(
            Mathf.Approximately(coords.x, px) ? (int)px : Mathf.FloorToInt(coords.x),
            Mathf.Approximately(coords.y, py) ? (int)py : Mathf.FloorToInt(coords.y)
        );
    }

    public GameMap Map()
    {
        return this._map;
    }

    /// <summary>
    /// A linear scan that returns the first material with a matching name; when none matches, it
    /// logs the name and returns null.
    /// </summary>
    public ConstructionMaterial GetMaterial(string needle)
    {
        foreach (var c in ConstructionMaterials)
        {
            if (c.name == needle)
            {
                return c;
            }
        }
        Debug.Log("Could not find " + needle);
        return null;
    }

    /// <summary>
    /// The first call on a new day creates that day's record, so this never returns null.
    /// </summary>
    public GamedayReportingData TodaysReportData()
    {
        if (!GameReports.ContainsKey(GameTimer.Day))
        {
            GameReports[GameTimer.Day] = new GamedayReportingData(GameTimer.Day);
        }
        return GameReports[GameTimer.Day];
    }

    /// <summary>
    /// Returns null for days that have no record yet.
    /// </summary>
    public GamedayReportingData GetReportData(int day)
    {
        return GameReports.ContainsKey(day) ? GameReports[day] : null;
    }

    public GameObject AddAgent(string type, Vector2 location, bool started = true)
    {
        return AddAgent(type, (int)location.x, (int)location.y, started);
    }

    /// <summary>
    /// The object comes from the pool, goes to the world position of the tile centre, loses Unity's
    /// "(Clone)" name suffix and is placed under this object.
    /// </summary>
    public GameObject AddAgent(string type, int x, int y, bool started = true)
    {
        var go = ObjectPool.current.Fetch(type, started);
        go.transform.position = GameToWorldCoords(new Vector2(x, y));
        go.name = go.name.Replace("(Clone)", string.Empty);
        go.transform.SetParent(this.gameObject.transform, false);
        return go;
    }

    /// <summary>
    /// Checks zones one per frame so a pass is spread over several frames. An exception from one
    /// zone is logged and the pass goes on. When the pass ends at, say, minute 120, the next pass
    /// waits until minute 125.
    /// </summary>
    public IEnumerator validateZones()
    {
        while (true)
        {
            yield return null;
            if (GameTimer.Minute >= this.nextZonesValidation)
            {
                for (int i = 0; i < Map().zones.Count; i++)
                {
                    var z = Map().zones[i];
                    if (z == null) { continue; }
                    try
                    {
                        z.CheckRequirements();
                    }
                    catch (Exception e)
                    {
                        Debug.Log("Exception Caught: " + e);
                    }
                    yield return null;
                }
                this.nextZonesValidation = GameTimer.Minute + 5;
            }
        }
    }
    
    /// <summary>
    /// If no autosave path was set yet, the timer is restarted so the first autosave comes one
    /// interval after this save. A null path clears autosavePath, and that stops autosaving.
    /// </summary>
    public bool Save(string path = null)
    {
        if (String.IsNullOrEmpty(this.autosavePath))
        {
            this.ResetAutosaveTimer();
        }
        this.autosavePath = path;
        return GameSerializer.Save(path);
    }

    /// <summary>
    /// Pauses the timer, dims the screen with an overlay, turns off keybindings and shows a
    /// game-over notice; closing the notice removes the overlay, turns keybindings back on and
    /// restarts the game.
    /// </summary>
    public void OnFailed()
    {
        GameTimer.instance.SetSpeed(0, 0);
        Debug.Log("failed");

        GameObject ui = GameObject.Find("UI");

        GameObject overlay = GameObject.Instantiate(Resources.Load<GameObject>("Underground Dark Mask"));
        overlay.transform.SetParent(ui.transform);
        overlay.transform.localRotation = Quaternion.Euler(new Vector3(0, 0, 0));
        // The 10000 by 10000 size and sorting order 100 make the overlay cover the UI area and
        // draw above other UI on that layer.
        overlay.GetComponent<RectTransform>().sizeDelta = new Vector2(10000, 10000);
        overlay.GetComponent<Canvas>().sortingOrder = 100;
        overlay.GetComponent<Canvas>().sortingLayerName = "UI";
        overlay.transform.SetAsLastSibling();

        UIKeybinding.KeybindingsEnabled = false;

        Game.current.ui.notification.Show(new ErrorNotification(null, "游戏结束！你已2天未偿还债务，机场已关闭。", SpriteManager.Get("UI_IconExclamation")), () => {
            
            GameObject.Destroy(overlay);
            UIKeybinding.KeybindingsEnabled = true;
            GameLoader.RestartClean();
        });

        // The notification is moved after the overlay that was just added last, so it draws on top
        // of it.
        Game.current.ui.notification.transform.SetAsLastSibling();
    }

    private void OnApplicationQuit()
    {
        // Sets the static flag and then aborts every running ThreadedJob.
        Game.isQuitting = true;
        ThreadedJob.AbortAll();
    }

    /// <summary>
    /// Lists positions row by row, with y in the outer loop, giving size_x * size_y entries: 150 by
    /// 100 gives 15000, starting (0,0), (1,0).
    /// </summary>
    public List<Vector2> GridPositions()
    {
        var coordinates = new List<Vector2>();

        for (int y = 0; y < this.size_y; y++)
        {
            for (int x = 0; x < this.size_x; x++)
            {
                coordinates.Add(new Vector2(x, y));
            }
        }

        return coordinates;
    }
    public PlacementIndicator _PlacementIndicator;

    /// <summary>
    /// Awake copies this from GameLoader.NextGameStartupData, or from GameLoader.GetDefault when
    /// the editor opens the scene directly.
    /// </summary>
    public GameLoader.NewGameSpecs GameSpecs;

    [NonSerialized]
    public bool isSandbox;
    [NonSerialized]
    public bool isWeatherOn;
    [NonSerialized]
    public bool isEventsOn;
    [NonSerialized]
    public bool isTutorialOn;
    /// <summary>
    /// Set in Awake and also returned by Instance().
    /// </summary>
    [NonSerialized]
    public static Game current;
}
