using System;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Networking;

#if UNITY_EDITOR
using UnityEditor;
#endif

using Newtonsoft.Json;

#pragma warning disable 0162

// Intermediary that Prefab gets serialized into.
public class PrefabWrapper {
    public bool active;
    public int guid;
    public string path;
    public Vector3 position;
    [NonSerialized] public Prefab prefab;

    [JsonConstructor]
    private PrefabWrapper() {}
    public PrefabWrapper(Prefab prefab) {
        if(prefab != null) {
            this.active = prefab.gameObject.activeSelf;
            this.guid = prefab.guid;
            this.path = prefab.path;
            this.position = prefab.transform.position;
            this.prefab = prefab;
        }
    }
}


// Registers deserialized prefabs with GUID system which other objects reference in the save file.
public class PrefabConverter : JsonConverter
{
    public override bool CanConvert (Type objectType)
    {
        return objectType == typeof(PrefabWrapper);
    }

    public override void WriteJson (JsonWriter writer, object value, JsonSerializer serializer)
    {
        var ref_ = (PrefabWrapper) value;
        var data = new PrefabData { 
            active = ref_.active,
            path = ref_.path,
            guid = ref_.guid,
            position = ref_.position,
        };
        
        serializer.Serialize(writer, data);
    }

    public override object ReadJson (JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        var data = serializer.Deserialize<PrefabData>(reader);
        if(GameSerializer.SAFE_MODE == true) {
            if(data.path.Contains("Staff/") || data.path.Contains("Vehicles/")) {
                return null;
            }
        }

        if(data.path.StartsWith("Placeable/")) {
            if(data.active == false) {
                // Ignore pending placeables
                return null;
            }
        }



        GameObject go;
        Prefab prefab;
        try
        {
            go = ObjectPool.current.Fetch(data.path);
            prefab = go.GetComponent<Prefab>();
        }
        catch (Exception e)
        {
            Debug.LogError("Prefab not found: " + data.path + " || " + e.ToString());
            return null;
        }
        go.name = go.name.Replace("(Clone)", String.Empty).Trim();
        prefab.path = data.path;
        prefab.Register(data.guid);
        prefab.transform.position = data.position;
        prefab.gameObject.SetActive (data.active);
        return new PrefabWrapper (prefab);
    }
}
