/*
 * Scene component holding lists of roads, hangars and smart objects; it publishes itself as
 * Game.current.objectCache in Awake, which the static instance reads. Each frame after the game
 * loads, a change in the smart object count clears the game's smart object quadtree and reinserts
 * every object that has a placeable object, using its rectangle.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ObjectCache : MonoBehaviour
{
    public static ObjectCache instance
    {
        get
        {
            return Game.current.objectCache;
        }
    }
    int previous_count = 0; //hack for building quadtrees as they're placed
    
    public List<RoadNode> roads = new List<RoadNode>();
    public List<Hangar> hangars = new List<Hangar>();
    public List<SmartObject> smartObjects = new List<SmartObject>();

    void Update()
    {
        if (Game.isLoaded && previous_count != smartObjects.Count)
        {
            Game.current.smartObjTree.Clear();
            previous_count = smartObjects.Count;
            RebuildSmartObjectQuadTree();
        }
    }

    public void RebuildSmartObjectQuadTree()
    {
        foreach (SmartObject so in smartObjects)
        {
            if (!so.placeableObject)
                continue;
            Rect r = so.placeableObject.GetRect();
            Game.current.smartObjTree.Insert(so, new QuadTrees.Quad(r.xMin, r.yMin, r.xMax, r.yMax));
        }
    }

    void Awake()
    {
        Game.current.objectCache = this;
    }

    public List<SmartObject> FilterSmartObjects(System.Type t)
    {
        // For the base type, the cache's own list is returned, so changing the result changes the
        // cache; other types get a new list that includes subclasses.
        if (t == typeof(SmartObject))
            return smartObjects;

        List<SmartObject> ret = new List<SmartObject>();
        foreach (SmartObject so in smartObjects)
        {
            if (so.GetType() == t || t.IsAssignableFrom(so.GetType()))
                ret.Add(so);
        }
        return ret;
    }
}
