/*
 * Keeps a global registry from integer ids to Prefab objects. New hands out ids from a static
 * counter. Set binds an id to one prefab and refuses to rebind it, Fetch looks an id up,
 * optionally as a component type, and Unset removes it. Restart clears both the counter and the
 * registry. DisposeAll returns every registered prefab to the object pool and expects that to
 * empty the registry.
 */
using System.Collections.Generic;
using UnityEngine;
#pragma warning disable 168

// Usage
// Prefabs can get one based on its instance object.  Call Set() to reserve it after assigning a GUID
// Objects can get an object's guid by calling Fetch().  
public class GUID {
    // vars
    public static int None = -1;
    /// <summary>
    /// Pre-incremented by New, so after Restart sets it to 0 the first id issued is 1, and 0 is
    /// never issued.
    /// </summary>
    public static int next = 0;
    static Dictionary<int,Prefab> objects = new Dictionary<int, Prefab>();
    public static int Count { get { return objects.Count; } }
    
    
    public static void Restart () {
        next = 0;
        objects.Clear();
    
    }

    /// <summary>
    /// Returns default(T) when the id is unknown, and also when the component lookup throws
    /// InvalidCastException, after logging the actual and wanted types.
    /// </summary>
    public static T Fetch<T>(int guid) { 
        if (objects.ContainsKey(guid)) {
            try {
                return objects[guid].GetComponent<T>();
            }
            catch(System.InvalidCastException e) {
                 Debug.Log($"is={objects[guid].GetType()} want={typeof(T)}");
            }
        }
        return default(T);
        
    }
    
    
    public static Prefab Fetch (int guid) {
        if (objects.ContainsKey(guid)) {
            return objects[guid];
        }
        return null;
    }

    
                
    
    public static int New () {
        return ++next;
    }                
       

    /// <summary>
    /// Setting the same prefab again does nothing. A different prefab for a taken id is logged as
    /// an error and the first binding is kept.
    /// </summary>
    public static void Set (int guid, Prefab what) {
        if (objects.ContainsKey(guid)) {
            if (objects[guid] == what) {
                return;
            }
            Debug.LogError("NOT ALLOWED TO REASSIGN GUID: "+guid+ " cur="+objects[guid].name + " new="+what.gameObject.name);
            
            return;
        }
        objects[guid] = what;
    }

    public static void Unset (int guid) {
        if (objects.ContainsKey(guid)) {
            objects.Remove(guid);

        }
        
    }
    
    public static void DisposeAll() {
        int was = objects.Count;       
        // Prefabs are copied to a list first because disposing is expected to Unset their ids, and
        // removing dictionary entries while enumerating it would throw.
        List<Prefab> disposables = new List<Prefab>();
        foreach (var kv in objects) {
            if (kv.Value != null) {
                disposables.Add(kv.Value);
            }
        }
        disposables.ForEach(p => ObjectPool.current.Dispose(p.gameObject));
        if (objects.Count > 0) {
            Debug.LogError($"Failed assertion disposing all Prefabs deregistered all GUIDs. Was={was}={disposables.Count} now={objects.Count}");
        }
        
    }
}
