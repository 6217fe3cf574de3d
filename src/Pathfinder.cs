/*
 * Front end for grid path queries. find runs the A* solver held in astar for a cell property and
 * two points, can drop the first point and can log timing and statistics. A result cache keyed by
 * the query's fields sits behind the static CACHE_ENABLED switch, which is off, so each call goes
 * straight to the solver. ResetCache clears the counters and the solver's cached grids.
 */
using UnityEngine;
using System.Collections.Generic;

public class Pathfinder 
{

    /// <summary>
    /// Static, so the switch applies to every Pathfinder instance at once.
    /// </summary>
    private static bool CACHE_ENABLED = false;

    private int totalCacheHits;
    private int totalCacheMiss;
    int totalCalls;

    private bool debugEnabled = false;

    public AStar_Friendly astar;
    public AstarSectors astarSectors;

    /// <summary>
    /// As a struct of value fields, it compares by value when used as a dictionary key, so equal
    /// queries share one cache entry.
    /// </summary>
    struct Tuple
    {
        public Cell.Property property;
        public Vector2 start;
        public Vector2 end;
        public bool canWalkThroughWalls;
        public bool diagonals;

        public Tuple(Cell.Property propName, Vector2 start, Vector2 end, bool canWalkThroughWalls = false, bool diagonals = false)
        {
            this.property = propName;
            this.start = start;
            this.end = end;
            this.canWalkThroughWalls = canWalkThroughWalls;
            this.diagonals = diagonals;
        }
    }

    Dictionary<Tuple, List<Vector2>> cache;
    Tuple cacheKey;
    bool cacheHit = false;

    float t_start;

    public Pathfinder() {
        astar = new AStar_Friendly();
        astarSectors = new AstarSectors();
    }
    public void ToggleDebug() {
        this.debugEnabled = !this.debugEnabled;
    }
    public virtual List<Vector2> find(
        ref List<Vector2> path, 
        Cell.Property propName, 
        Vector2 start, 
        Vector2 end, 
        bool canWalkThroughWalls = false, 
        bool trimFirst = false)
    {
        this.totalCalls++;
        cacheHit = false;
        // The incoming ref value is discarded; the caller gets the computed list both through path
        // and as the return value.
        path = null;
        t_start = Time.realtimeSinceStartup;
        

        if (CACHE_ENABLED) {
            if (cache == null) {
                cache = new Dictionary<Tuple, List<Vector2>>();
            }

            if (!Get(cacheKey, ref path)) {
                ComputePath(cacheKey, out path);
                if (trimFirst && path.Count > 1) { path.RemoveAt(0); }
                Set(cacheKey, path);
                totalCacheMiss++;
            } else {
                cacheHit = true;
                totalCacheHits++;
            }
        } else {
            ComputePath(
                propName,
                start,
                end,
                canWalkThroughWalls,
                out path
                );
            // A one-point path is kept whole; longer ones lose their first point, so
            // [(0,0),(1,0),(2,0)] becomes [(1,0),(2,0)].
            if (trimFirst && path.Count > 1) { path.RemoveAt(0); }
        }

        // Logs the call number, property, endpoints, path length and elapsed real time in
        // milliseconds, plus the hit or miss share of all calls. For example, 3 hits in 4 calls
        // prints 75%.
        if (debugEnabled) {
            Debug.Log(
                "<color=orange>亚星 #" + totalCalls + "</color> <b>" + propName + "</b> 自 <b>" + start + "</b> 至 <b>" + end + "</b> = " +
                path.Count + " length in " + ((Time.realtimeSinceStartup - t_start) * 1000f) + "ms <b>" +
                (cacheHit ? "<color=green>CACHE HIT (" + ((float)totalCacheHits / (float)totalCalls * 100f).ToString("0") + "%)</color>" : "<color=red>CACHE MISS (" + ((float)totalCacheMiss / (float)totalCalls * 100f).ToString("0") + "%)</color>") + "</b>\n"
            );
        }
        return path;
    }
    

    /// <summary>
    /// SetData is called before FindPath so the search runs on the requested property; the result
    /// is then read back from astar.path.
    /// </summary>
    private void ComputePath(Tuple key, out List<Vector2> path) {
        astar.SetData(key.property);
        astar.FindPath(key.start, key.end, key.canWalkThroughWalls);
        path = astar.path;
    }
    private void ComputePath(Cell.Property property, Vector2 start, Vector2 end, bool canWalkThruWalls, out List<Vector2> path) {
        astar.SetData(property);
        astar.FindPath(start, end, canWalkThruWalls);
        path = astar.path;
    }

    private bool Get(Tuple cacheKey, ref List<Vector2> path) {
        if (cache.ContainsKey(cacheKey)) {
            path = cache[cacheKey];
            return true;
        }
        return false;
    }
    private void Set(Tuple key, List<Vector2> path) {
        cache[key] = path;
    }

    /// <summary>
    /// totalCalls is reset every time, hit and miss counters only when caching is on. The solver's
    /// grids are always reset, with mapResized passed through.
    /// </summary>
    public void ResetCache(bool mapResized = false) {
        totalCalls = 0;
        if (CACHE_ENABLED) {
            cache.Clear();
            totalCacheHits = 0;
            totalCacheMiss = 0;
        }
        astar.ResetCachedGrids(mapResized);
    }
}
