using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Sits on every object made from a prefab. It holds the prefab path the object was made from
/// (ObjectPool pools by it, saves rebuild from it) and the object's guid, under which GUID.Fetch
/// finds it and saved references point at it. Its object's IJsonSaveable components are saved and
/// loaded through it.
/// </summary>
public class Prefab : MonoBehaviour {
    public string path;
    public int guid = GUID.None;
    /// <summary>
    /// False while the object is only pending (for example still being placed); such objects are
    /// left out of saves.
    /// </summary>
    public bool commitable = true;
    /// <summary>
    /// Whether ObjectPool keeps the object for reuse when it is disposed, or destroys it.
    /// </summary>
    public bool isPoolable = true;
    /// <summary>
    /// True while the object waits in the ObjectPool.
    /// </summary>
    [System.NonSerialized]
    public bool isPooled;

    /// <summary>
    /// Registers the object under the given guid, or under a new one when none is given. Without a
    /// guid, an object already registered keeps its own. A different guid replaces the old one.
    /// </summary>
    public void Register(int id = -1) {
        if (id == GUID.None) {
            if (guid != GUID.None && GUID.Fetch(guid) == this) return;
            id = GUID.New();
        }
        if (guid != id && guid != GUID.None && GUID.Fetch(guid) == this) GUID.Unset(guid);
        guid = id;
        GUID.Set(guid, this);
        if (Game.current != null && !Game.current.prefabs.Contains(this)) Game.current.prefabs.Add(this);
    }

    void Unregister() {
        if (guid != GUID.None && GUID.Fetch(guid) == this) GUID.Unset(guid);
        guid = GUID.None;
        if (Game.current != null) Game.current.prefabs.Remove(this);
    }

    /// <summary>
    /// The saved data of every IJsonSaveable component of this object, keyed by component type.
    /// Components that give null are left out.
    /// </summary>
    public Dictionary<string, object> GetComponentData() {
        var data = new Dictionary<string, object>();
        foreach (IJsonSaveable component in GetComponents<IJsonSaveable>()) {
            object componentData = component.GetData();
            if (componentData != null) data[component.GetType().ToString()] = componentData;
        }
        return data;
    }

    /// <summary>
    /// Hands each IJsonSaveable component of this object the data GetComponentData saved for its type.
    /// </summary>
    public void ConfigureComponents(Dictionary<string, object> data) {
        foreach (IJsonSaveable component in GetComponents<IJsonSaveable>()) {
            object componentData;
            if (data.TryGetValue(component.GetType().ToString(), out componentData)) component.ReturnData(componentData);
        }
    }

    void OnEnable() {
        isPooled = false;
    }

    // Sent by ObjectPool.Dispose: the guid is given up, so a pooled object is never saved or fetched.
    void OnPool() {
        Unregister();
        isPooled = true;
    }

    void OnDestroy() {
        Unregister();
    }
}
