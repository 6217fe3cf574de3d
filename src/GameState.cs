/*
 * Holds a save-game snapshot of the running game and can put one back. Capture gathers the map
 * size, version history, GUID counter, zones, tiles, assignments, singleton managers and fees. It
 * also stores a wrapper and per-component data for each saveable prefab. SetCurrent pushes the
 * same fields back into Game.current and the static holders, then configures each prefab's
 * components from its saved data. It then rebuilds tile sectors and pathfinding, loads
 * assignments, runs the serializer's post-configure hooks and finally signals that the game is
 * ready.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Analytics;
using UnityEngine.Profiling;

#pragma warning disable 168

public class GameState {
    // safe to save
    public int x;
    public int y;
    public int next;
    public List<string> GameSaveVersions;
    public bool isSandbox;
    public List<PrefabWrapper> objects = new List<PrefabWrapper>();
    public Dictionary<string, Dictionary<string, object>> objectData = new Dictionary<string, Dictionary<string, object>>();
    public List<Zone> zones = new List<Zone>();
    public double RunwayUsageFee = 400;
    public double TerminalUsageFee = 10;


    public List<Assignment> assignments = new List<Assignment>();
    public Wind weather;
    public ConveyorNetwork2 c2;
    public TaskManager tasks;
    public GameTile[][] tiles;
    public Spawner spawner;
    public GameTimer gameTimer;
    public GameMoney gameMoney;
    public SupplyController supplies;

    public List<ConstructionProject> ConstructionProjects = new List<ConstructionProject>();
    
    public TileCache tileCache;
    public DirtyFloorManager dirtyFloorManager;
    public SimAirportTutorial tutorial;
    public FoodManager foodManager;
    public FlightScheduler flightSchedule;
    public List<Airline> airlines;
    public Dictionary<int, GamedayReportingData> GameReports;
    public List<TechTreeLevel> TechTreeLevels = new List<TechTreeLevel>();
    public Queue<TechTreeLevel> TechTreeLevels_ResearchQueue = new Queue<TechTreeLevel>();


    public override string ToString () {
        return $"Prefabs: {objects.Count}";
    }

    /// <summary>
    /// Capture copies references, so the snapshot points at the live zones, tiles, managers and
    /// lists of the running game rather than at copies of them.
    /// </summary>
    public static GameState Capture () {
        GameState gs = new GameState();
        gs.x = Game.current.size_x;
        gs.y = Game.current.size_y;
        gs.GameSaveVersions = Game.current.GameSaveVersions;
        // The running version is inserted at index 0 of the game's own version list, which the
        // snapshot shares rather than copies.
        gs.GameSaveVersions.Insert(0, Game.current.version);
        gs.isSandbox = Game.current.isSandbox;
        // Saving the GUID counter lets SetCurrent restore it, so GUID.New keeps counting from here
        // instead of reissuing ids that saved objects already hold.
        gs.next = GUID.next;
        gs.zones = Game.current.Map().zones;
        gs.tiles = Game.current.Map().tiles;
        gs.assignments = Game.current.assignments.GetAllAssignments();
        gs.ConstructionProjects = Game.current.ConstructionProjects;

        gs.tileCache = Game.current.Map().tileCache;
        gs.weather = Wind.instance;
        gs.tasks = Game.current.tasks;
        gs.spawner = Spawner.instance;
        gs.gameTimer = GameTimer.instance;
        gs.gameMoney = Game.current._money;
        gs.dirtyFloorManager = DirtyFloorManager.instance;
        gs.tutorial = SimAirportTutorial.instance;

        gs.supplies = Game.current.supplies;
        gs.foodManager = Game.current.foodManager;
        gs.flightSchedule = Game.current.flightScheduler;

        gs.c2 = Game.current.c2;
        gs.airlines = Game.current.airlines;
        gs.GameReports = Game.current.GameReports;

        gs.TechTreeLevels = Game.current.Map().TechTreeLevels;
        gs.TechTreeLevels_ResearchQueue = TechTreeLevel.ResearchQueue;
        string included = string.Empty;
        string rejected = string.Empty;
        int failCount = 0;
        int passCount = 0;
        foreach (Prefab p in Game.current.prefabs) {
            
            if (p != null) {
                
                // Only prefabs marked commitable and not sitting in the object pool are saved; the
                // rest are listed as rejected in the log. Component data is stored under the
                // prefab's guid as a string, and only when it is non-empty.
                if (p.commitable == true && !p.isPooled) {
                    gs.objects.Add(new PrefabWrapper(p));
                    included += $"{p.gameObject.name} {p.guid}\n";
                    passCount ++;
                    Dictionary<string,object> data = p.GetComponentData();
                    if (data.Count > 0) {
                        gs.objectData[p.guid.ToString()] = data;
                    }
                }
                else {
                    rejected += $"{p.gameObject.name} {p.guid}\n";
                    failCount++;
                }
            }
            
        }
        Debug.Log($"<b>Included: {passCount}</b>\n{included}\n <b>..... rejected: {failCount}</b>\n{rejected}");

        if (gs.objectData.Count == 0) {
            gs.objectData = null;
        }

        
        gs.RunwayUsageFee = UIPricing.RunwayUsageFee;
        gs.TerminalUsageFee = UIPricing.TerminalUsageFee;

        return gs;
    }
    
    public void SetCurrent () {
        
        // SETTING NEW GAME STATE:
        Game game = Game.current;
        float start = Time.realtimeSinceStartup;
        game.GameSaveVersions = GameSaveVersions;
        game.size_x = x;
        game.size_y = y;
        GUID.next = next;
        UIPricing.RunwayUsageFee = this.RunwayUsageFee;
        UIPricing.TerminalUsageFee = this.TerminalUsageFee;

        game.isSandbox = isSandbox;
        game.ConstructionProjects = ConstructionProjects;

        game.supplies = supplies;
        game.foodManager = foodManager;
        game.flightScheduler = flightSchedule;

        game.GameReports = this.GameReports;
        // each report's day is restored from its key
        foreach (var kv in game.GameReports) {
            game.GameReports[kv.Key].day = kv.Key;
        }
        game.airlines = airlines;
        Airline.SetAllInterestLevels(); // handle bonuses
       // reparenting:
        game.Map().tileCache = tileCache;
        game.Map().Setup(this);
        game.Map().onModified.Add(()=>game._flowfield_movement.OnMapModified());
        game.Map().TechTreeLevels = TechTreeLevels;
        Game.current.TechTreeLevel_ResearchQueue = TechTreeLevels_ResearchQueue;
        TechTreeLevel.LoadAll();
        
        string noData = "\n";
        // Component data is matched back by the guid string used as the key in Capture. Prefabs
        // without an entry are only noted in the noData text.
        foreach (PrefabWrapper pw in objects) {
            if (pw != null) {
                string guid = pw.guid.ToString();
                if (objectData.ContainsKey(guid)) {
                    pw.prefab.ConfigureComponents(objectData[guid]);
                }
                else {
                    noData += $"No objectData for {pw.prefab.gameObject.name}\n"; 
                }
            }
           
        }
        // Once all objects are configured, tile sectors are rebuilt synchronously, the vehicle
        // graph is invalidated and rebuilt, and the pathfinder cache is reset, so movement uses
        // the loaded layout.
        game.Map().tileCache.Sync(new SectorsRebuildRequest());

        
        game.Map().vehiclePathfinder
            .map.Invalidate();
        game.Map().vehiclePathfinder.map.InitializeGraph();
        game.Map().pathfinder.ResetCache(true);
        game.nextZonesValidation = GameTimer.Minute;
        
        // airplanes, terminals and gates have to be loaded before the assignments

        Game.current.assignments.Load(assignments);
 
        // Each hook runs in its own try, so one failure neither stops the remaining hooks nor
        // aborts the load. Outside debug builds, the exception is also sent as an Analytics custom
        // event keyed by its message.
        foreach (Action hook in GameSerializer.postConfigureHooks) {
            try {
                hook.Invoke();
            }
            catch (System.Exception e) {
                if (!Debug.isDebugBuild) {
                    Analytics.CustomEvent("postConfigureHook exception", new Dictionary<string, object>() {
                        { e.Message, e.StackTrace }
                    });
                }
                Debug.Log("Exception in postConfigureHook: "+e);
            }
        
        }
        
        // The game is marked ready, and the smart object quad tree rebuilt, only after assignments
        // are loaded and all hooks have run.
        Game.current.OnGameReady();
        ObjectCache.instance.RebuildSmartObjectQuadTree();
        
        Debug.Log("Game::LoadGame finished in " + (Time.realtimeSinceStartup - start) + " seconds [" + (Time.realtimeSinceStartup) + "]");
        
        
    }
}
