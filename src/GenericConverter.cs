/*
 * Writes a reference to a MonoBehaviour of one chosen type as the string form of the GUID on its
 * Prefab component. On load it resolves that number through GUID.Fetch and returns the component
 * of that type from the fetched object. A reference that can't be written as a GUID is written as
 * null, preceded by a JSON comment giving the reason.
 */
using System;
using UnityEngine;
using Newtonsoft.Json;

class GenericConverter : JsonConverter
{
    /// <summary>
    /// Set once by the constructor; CanConvert matches this exact type only, not its subclasses.
    /// </summary>
    Type ourType;
    public GenericConverter(Type t) {
        ourType = t;
    }
    public override bool CanConvert (Type objectType)
    {
        return objectType == ourType;
    }

    public override object ReadJson (JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        var target = serializer.Deserialize<string>(reader);
        if (target != null) {
            // int.Parse throws on a string that is not a whole number; a GUID that Fetch doesn't
            // know only logs an error and returns null.
            var prefab = GUID.Fetch(int.Parse(target));
            if (prefab == null) {
                    Debug.LogError("GUID.Fetch " + target + " was null..");
            }
            if (prefab != null) {
                return prefab.gameObject.GetComponent(ourType);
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
        // A GUID is written only for an object that has a Prefab, is not pooled, is commitable and
        // has a guid other than GUID.None; in every other case target is null.
        string target = prefab == null || prefab.isPooled || prefab.commitable == false || prefab.guid == GUID.None ? null : prefab.guid.ToString();
        if(target == null) {
            // Tests the same conditions in the same order as above, so the first one that fails
            // names the reason. For example, a pooled object with no guid reports "pooled".
            string reason = prefab == null ? "noprefab" : prefab.isPooled ? "pooled" : !prefab.commitable ? "not-commitable" : "noguid";
            Debug.Log("Ignoring non-null reference to " + reason + " object: " + (value as MonoBehaviour).gameObject.name + " " + (prefab != null ? prefab.guid.ToString() : ""));
            writer.WriteComment("nulled " + reason);
        }
        serializer.Serialize(writer, target);
    }
}
