/*
 * Wraps the cooperative A* search for vehicles. It owns a Map, also published as
 * Game.current.astarMap, and builds a new Astar3D on every FindPath call, letting the caller
 * configure it before the search. It also keeps timing counters across calls.
 */
using System.Collections.Generic;
using CooperativeAstar;
using UnityEngine.UI;
using UnityEngine;
using Agent;
using System;

public class VehiclePathfinder
{
    public CooperativeAstar.Map map;
    public CooperativeAstar.Astar2D a2d;
    public CooperativeAstar.Astar3D a3d;
    public static bool DEBUG = false;

    public float n_calls = 0;
    public float firstCallAt = 0;
    public float sumexec = 0;

    public VehiclePathfinder ()
    {
        this.map = new CooperativeAstar.Map();
        Game.current.astarMap = this.map;
        this.a2d = new CooperativeAstar.Astar2D(this.map);
        this.a3d = new CooperativeAstar.Astar3D(this.map);
    }

    public void FindPath(
        Vehicle vehicle,
        Vector2 endPosition,
        List<NCKey> ignoredReservations = null,
        Action<Astar3D> configure = null
    ) {
        
        // Aircraft search from their transform position; other vehicles search from frontOfCar.
        Vector2 startPosition =  vehicle is Aircraft ? (Vector2)vehicle.transform.position : vehicle.frontOfCar;
        this.FindPath(startPosition, endPosition, vehicle, ignoredReservations, configure);
    }
    
    public void FindPath(
        Vector2 startPosition,
        Vector2 endPosition,
        Vehicle vehicle,
        List<NCKey> ignoredReservations = null,
        Action<Astar3D> configure = null
    ) {
        // The graph is initialized again before every search.
        this.map.InitializeGraph();

        float t0 = Time.realtimeSinceStartup;
        if (firstCallAt == 0)
        {
            firstCallAt = t0;
        }
        
        n_calls++;
        
        // A new search object on each call means changes made by configure don't carry over to the
        // next call.
        a3d = new Astar3D(map);
        if (configure != null)
        {
            configure(a3d);
        }
        
        a3d.FindPath(
            startPosition, endPosition,
            vehicle, ignoredReservations
        );
        // Real time in milliseconds. Dividing sumexec by n_calls gives the mean, for example 50 ms
        // over 10 calls is 5 ms.
        float execTime = ((Time.realtimeSinceStartup - t0) * 1000);
        sumexec += execTime;
        // DEBUG is reset after every search, so a true value set elsewhere lasts only until the
        // end of the next search.
        VehiclePathfinder.DEBUG = false;
        this.a3d.AfterPath();
    }
}
