/*
 * Saves a Quaternion as its Euler angles and rebuilds it from them on load, so the JSON holds
 * three angles in degrees rather than four components.
 */
using System;
using UnityEngine;
using Newtonsoft.Json;

#pragma warning disable 0162

sealed class QuaternionConverter : JsonConverter
{
    public override bool CanConvert (Type objectType)
    {
        return objectType == typeof(Quaternion);
    }

    public override object ReadJson (JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        var surrogate = serializer.Deserialize<QuaternionData>(reader);
        // Setting eulerAngles replaces the whole rotation. The angles may read back normalized,
        // for example -90 as 270, while describing the same rotation.
        return new Quaternion {
            eulerAngles = surrogate.eulerAngles
        };
    }

    public override void WriteJson (JsonWriter writer, object value, JsonSerializer serializer)
    {
        var d = (Quaternion) value;
        var surrogate = new QuaternionData();
        surrogate.eulerAngles = d.eulerAngles;
        serializer.Serialize(writer, surrogate);
    }

    sealed class QuaternionData
    {
        public Vector3 eulerAngles;
    }
}
