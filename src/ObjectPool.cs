/*
 * Reuses scene objects keyed by prefab path instead of creating and destroying them each time.
 * Fetch takes the first idle object for a path, creating one through Util.Create3D when none is
 * idle. It reparents it under the game, runs the optional configure callback and then sends
 * OnSpawn. Dispose sends OnPool, deactivates the object and parks it under the container, or
 * destroys it at once when it has no poolable Prefab. The idle count is shown in the container's
 * name.
 */
using UnityEngine;
using System.Collections.Generic;

public class ObjectPool : MonoBehaviour 
{
    private GameObject container;
    /// <summary>
    /// Idle object count: raised when an object is created or returned, lowered when one is fetched
    /// or removed.
    /// </summary>
    private int _count = 0;

    public static int Count { get { return current._count; } }
    private Dictionary<string, List<GameObject>> pooled_objects = new Dictionary<string,List<GameObject>>();
    /// <summary>
    /// Cached Prefab component per object, filled on creation and on first Dispose; FindOrCreate
    /// reads it with the indexer, so every pooled object needs an entry.
    /// </summary>
    private Dictionary<GameObject, Prefab> prefabs = new Dictionary<GameObject,Prefab>();
   
    /// <summary>
    /// Only valid after Awake has stored this instance on the game.
    /// </summary>
    public static ObjectPool current { get { return Game.current.objectPool; } }

    private void Awake()
    {
        Game.current.objectPool = this;
        container = GameObject.Find("ObjectPool");
    }

    public void Remove(string prefab_path, GameObject what)
    {
        if (pooled_objects.ContainsKey(prefab_path))
        {
            pooled_objects[prefab_path].Remove(what);
            prefabs.Remove(what);
            _count--;
            Display();

            // A removed object leaves the pool's control and is reparented under the game, and it
            // counts as no longer idle.
            what.transform.parent = Game.current.transform;
        }
    }

    /// <summary>
    /// When true, each fetched object's Prefab is registered as it leaves the pool.
    /// </summary>
    public static bool REGISTER_GUID_AT_INSTANTIATE = true;
    /// <summary>
    /// Returns default(T) when no object could be made; configure runs before OnSpawn, so spawn
    /// handlers see the configured state.
    /// </summary>
    public T Fetch<T>(string prefab_path, bool start = true, System.Action<T> configure = null)
    {
        GameObject obj = FindOrCreate(prefab_path);
        if( null == obj) return default(T);

        var component = obj.GetComponent<T>();
        obj.transform.parent = Game.current.transform;

        if (null != configure) configure(component);
        if (start) obj.SendMessage("OnSpawn", SendMessageOptions.DontRequireReceiver);
        _count--;
        Display();
        return component;
    }

    /// <summary>
    /// Same as the generic Fetch but hands back the GameObject itself; null when creation failed.
    /// </summary>
    public GameObject Fetch(string prefab_path, bool start = true, System.Action<GameObject>  configure = null)
    {
        GameObject obj = FindOrCreate(prefab_path);
        if (null == obj) return null;

        obj.transform.parent = Game.current.transform;
        if (null != configure) configure(obj);
        if (start) obj.SendMessage("OnSpawn", SendMessageOptions.DontRequireReceiver);
        _count--;
        Display();
        return obj;
    }


    public void Dispose(GameObject obj)
    {
        if (null == obj) return;

        Prefab p = null;
        // A cached null entry falls through to a fresh GetComponent below.
        if(prefabs.ContainsKey(obj)) p = prefabs[obj];

        if (null == p)
        {
            p = obj.GetComponent<Prefab>();
            prefabs[obj] = p;
        }

        // Objects with no Prefab component or marked not poolable are destroyed at once instead of
        // pooled.
        if (null == p || !p.isPoolable)
        {
            Object.DestroyImmediate(obj);
            return;
        }

        if (p.isPooled)
        {
            Debug.LogError("Attempting to pool an already pooled obj: " + obj.name);
            return;
        }

        if (!pooled_objects.ContainsKey(p.path))
        {
            pooled_objects.Add(p.path, new List<GameObject>());
            Debug.LogWarning("Pooling an object we didn't create. For shame.");
        }

        if (!pooled_objects[p.path].Contains(obj))
        {
            _count++;
            if (null != container)
            {
                obj.transform.parent = container.transform;
            }

            // The object is turned on just for the OnPool message and then left inactive in the
            // pool.
            obj.SetActive(true);
            obj.SendMessage("OnPool", SendMessageOptions.DontRequireReceiver);
            obj.SetActive(false);
            pooled_objects[p.path].Add(obj);
            Display();
        }
        else
        {
            // Returning the same object twice is logged and ignored, so the count is not raised
            // twice.
            Debug.LogError("Prefab already exists in pool: " + p.ToString());
        }
    }

    private void Display()
    {
        if (null != container)
        {
            container.gameObject.name = "ObjectPool (" + Count + ")";
        }
    }


    private GameObject FindOrCreate(string path)
    {      
        //If we don't have it or we don't have enough in the pool, make another one.
        if (!pooled_objects.ContainsKey(path) || pooled_objects[path].Count == 0)
        {
            MakeObject(path, 1);
        }

        GameObject obj=null;
        // Still empty here when creation failed, and null is returned.
        if(pooled_objects[path].Count>0)
        {
            obj = pooled_objects[path][0];
            pooled_objects[path].RemoveAt(0);
            obj.SetActive(true);

            // Objects are taken from the front of the list.
            if (null != prefabs[obj] && REGISTER_GUID_AT_INSTANTIATE) prefabs[obj].Register();
        }
        return obj;
    }

    private void MakeObject(string prefab_path, int n = 1)
    {
        if (!pooled_objects.ContainsKey(prefab_path))
        {
            pooled_objects.Add(prefab_path, new List<GameObject>());
        }
        for (int i = 0; i < n; i++)
        {
            var obj = CreateObjectInstance(prefab_path);
            if (null == obj) continue;
            // Strips the "(Clone)" suffix so pooled objects keep the prefab's name.
            obj.name = obj.name.Replace("(Clone)", string.Empty);
            pooled_objects[prefab_path].Add(obj);
            prefabs[obj] = obj.GetComponent<Prefab>();
            _count++;
        }

    }

    private GameObject CreateObjectInstance(string name)
    {
        try
        {
            // Any exception while creating, such as a missing prefab, yields null, and MakeObject
            // then skips that object.
            return Util.Create3D(name, transform.position, this.gameObject);
        }
        catch             
        {
            return null;
        }
        
    }

}
