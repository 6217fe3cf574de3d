using UnityEngine;
using System;
using System.Collections.Generic;


[System.Serializable]
public class DirtyFloorManager : MonoBehaviour {

    // Interval between scans for room cleanliness
    public static float calcImpactInterval = 15f;

    // Chance to dirty the floor when passenger uses toilet
    public static double chance_UseToilet = 0.1;

    // Chance to throw away trash when passenger eat food
    public static double chance_EatFood = 0.75;

    // Chance to to throw away trash when passengers uses sink
    public static double change_UseSink = 0.9;

    // Chance to throw away trash when passengers exits aircraft
    public static double change_ExitAircraft = 0.1;

    // Chance per game tick to remove dirtiness
    public static double chance_Static = 0.0001;

    // After this percentage of dirty space near the retail zone, the zone will become unsatisfactory,
    // causing the cleanliness to approach zero. Below the threshold, the cleanliness will approach
    // a relative percentage of cleanliness.
    public static float impactRetailHealthViolationThreshold = 0.6f;

    // percentage of airport that is dirty
    public float PercentAirportDirty = 0f;

    [NonSerialized]
    private DirtyFloor[] allDirtyFloors;

    // zones that may be potentially dirty
    [NonSerialized]
    private Dictionary<Zone,float> retailZones;

	// Use this for initialization
	private void Awake () {
        Game.current.dirtyFloorManager = this;

        // The interval is read only once, here, so changing calcImpactInterval later does not
        // reschedule the scan. The first call runs immediately.
        InvokeRepeating("CalculateTrashImpact", 0, calcImpactInterval);
	}

    /// <summary>
    /// This resolves through Game.current, so it is only set once Awake has run for the current
    /// game.
    /// </summary>
    public static DirtyFloorManager instance { get {
        return Game.current.dirtyFloorManager;
    }}

    ////////////////////////////////////////
    /// CALLBACKS
    ////////////////////////////////////////
    public void OnUseToilet(Agent.Passenger agent){
        // With a 0.1 chance of a spill and a 0.80 chance of yellow, about 8% of toilet uses leave
        // a yellow stain.
        if (RandomInstance.rand.NextDouble() < chance_UseToilet){
            ObjectPool.current.Fetch<DirtyFloor>("NonPlaceable/DirtyFloor", true, (df) => {
                df.transform.position = agent.transform.position;
                df.isWaterSpill = true;

                // chance for yellow stain
                if (RandomInstance.rand.NextDouble() < 0.80){
                    df.GetComponent<SpriteRenderer>().color = Color.yellow;
                }
            });
        }
    }

    public void OnEatFood(Agent.Passenger agent, Prefab prefab = null){
        if (!agent.hasMissedFlight){
            agent.tr.Add(new ThrowGarbageAwayTask(agent, prefab));
        } else {
            agent.DropObject(prefab, true);
            ObjectPool.current.Dispose(prefab.gameObject);
        }
    }

    public void OnUseSink(Agent.Passenger agent){
        if (!agent.hasMissedFlight && RandomInstance.rand.NextDouble() < change_UseSink){
            agent.tr.Add(new ThrowGarbageAwayTask(agent));
        }
    }

    public void OnExitAircraft(Agent.Passenger agent){
        if (!agent.hasMissedFlight && RandomInstance.rand.NextDouble() < change_ExitAircraft){
            agent.tr.Add(new ThrowGarbageAwayTask(agent));
        }
    }

    ////////////////////////////////////////
    /// CALCULATIONS
    ////////////////////////////////////////

    void Update(){
        if (GameTimer.Speed > 0){
            // This is rolled once per rendered frame while the game runs, so the drop rate follows
            // frame rate, not game speed. Passengers flagged with hasTrash eventually leave it
            // here as a floor splat.
            foreach (var agent in Game.current.passengers){

                // remove agent trash
                if (agent.hasTrash && RandomInstance.rand.NextDouble() < chance_Static){
                    agent.hasTrash = false;

                    // create the floor splat
                    ObjectPool.current.Fetch<DirtyFloor>("NonPlaceable/DirtyFloor", true, (df) => {
                        df.transform.position = agent.transform.position;
                        df.isWaterSpill = false;
                    });
                }
            }

        }
    }

    void CalculateTrashImpact(){
    }

    void _impactRetailZones(){
        retailZones = new Dictionary<Zone, float>();

        // calculate the dirtiness of each retail zone
        foreach (var zone in Zone.FindByType(Zone.ZoneType.Cafe)){
            // This is the ratio of nearby dirty floors to zone tiles. For example, 3 floors near a
            // 10-tile cafe give 0.3, below the 0.6 threshold. Floors just outside the zone count
            // too, so the ratio can exceed 1.
            retailZones[zone] = n_dirty_nearby_zone(zone) / (float) zone.coordinates.Count;
            if (retailZones[zone] >= impactRetailHealthViolationThreshold){
            }
        }
    }

    // Calculate the percentage of the airport that is dirty
    void _impactAirport(){

        // It is easier and faster to count the indoor tiles as-is compared to invoking
        // Game.current.Map().TilePositions() here, which is heavy when bounds are extremely large
        int total_floors = Game.current.Map().layers[GameMapLayer.INDOORS].AllTiles.Count;

        // Float division. For example, 30 floors over 600 indoor tiles gives 0.05.
        PercentAirportDirty = allDirtyFloors.Length / (float)  total_floors;
    }

    // Calculate the number of dirty floors near a given zone; given that most zones aren't that
    // large, I'll just cheat a bit here
    int n_dirty_nearby_zone(Zone zone){
        int num_dirty = 0;

        // The break means each floor counts at most once, however many zone tiles it is near. The
        // cost grows with floors times zone tiles.
        foreach (DirtyFloor dirty in allDirtyFloors){
            foreach (Vector2 pos in zone.coordinates){
                var dist = Vector2.Distance(dirty.transform.position, pos);
                if (dist < 5f){ // somewhat near the zone
                    num_dirty++;
                    break;
                }
            }
        }

        return num_dirty;
    }

}
