#pragma warning disable 0618 

using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Networking;

#if UNITY_EDITOR
using UnityEditor;
#endif

using Newtonsoft.Json;


public class TestScript : MonoBehaviour, IJsonSaveable {
    public Prefab target;

    public object GetData(object gr=null) {
        return new Dictionary<string, object>() {
            {"target", target},
        };
    }

    public void ReturnData(object input) {
        var output = (Dictionary<string,object>) input;
        target = (Prefab) output["target"];
    }
}

class GenericConverter<T> : JsonConverter
where T : UnityEngine.MonoBehaviour
{
    public override bool CanConvert (Type objectType)
    {
        return objectType == typeof(T);
    }

    public override object ReadJson (JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        var target = serializer.Deserialize<string>(reader);
        if (target != null) {
            var prefab = GUID.Fetch(int.Parse(target));
            if (prefab == null) {
                    Debug.LogError("GUID.Fetch " + target + " was null..");
            }
            if (prefab != null) {
                return prefab.gameObject.GetComponent<T>();
            }
        }
        return null;
    }

    public override void WriteJson (JsonWriter writer, object value, JsonSerializer serializer)
    {
        if ((value as MonoBehaviour) == null) { // can't use reference equal to null because Unity UEQ overload ==
            writer.WriteComment("nulled destroyed");
            serializer.Serialize(writer, null);
            return;
        }
        var prefab = (value as MonoBehaviour).GetComponent<Prefab>();
        string target = prefab == null || prefab.isPooled || prefab.commitable == false || prefab.guid == GUID.None ? null : prefab.guid.ToString();
        if(target == null) {
            string reason = prefab == null ? "noprefab" : prefab.isPooled ? "pooled" : !prefab.commitable ? "not-commitable" : "noguid";
            Debug.Log("Ignoring non-null reference to " + reason + " object: " + (value as MonoBehaviour).gameObject.name + " " + (prefab != null ? prefab.guid.ToString() : ""));
            writer.WriteComment("nulled " + reason);
        }
        serializer.Serialize(writer, target);
    }
}


sealed class ConveyorNetworkConverter : JsonConverter
{
    public override bool CanConvert (Type objectType)
    {
        return objectType == typeof(ConveyorNetwork2);
    }

    class Data {
        public List<Vector2> vectors;
        public List<Vector2> pending;
    }

    public override object ReadJson (JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        var data = serializer.Deserialize<Data>(reader);

        Game.current.c2.Reset();

        // Store the vectors and delay loading them until the post-configure hooks run.
        GameSerializer.postConfigureHooks.Add(() => { Game.current.c2.LoadVectors(data.vectors, data.pending); });

        return Game.current.c2;
    }

    public override void WriteJson (JsonWriter writer, object value, JsonSerializer serializer)
    {
        var data = new Data();
        data.vectors = new List<Vector2>();
        data.pending = new List<Vector2>();
        foreach(var v in Game.current.c2.VectorList) { if(Game.current.c2.enabledPositions.Contains(v)) data.vectors.Add(v); else data.pending.Add(v); };
        serializer.Serialize(writer, data);
    }
}
