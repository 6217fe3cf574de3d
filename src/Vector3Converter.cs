/*
 * Writes a Vector3 as an object holding only its x, y and z floats and builds a new Vector3 from
 * them on load, so each position or direction is stored as {"x":…,"y":…,"z":…}.
 */
using System;
using UnityEngine;
using Newtonsoft.Json;

#pragma warning disable 0162

sealed class Vector3Converter : JsonConverter
{
    public override bool CanConvert (Type objectType)
    {
        return objectType == typeof (Vector3);
    }

    public override object ReadJson (JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        var surrogate = serializer.Deserialize<Vector3Data>(reader);
        // The three stored floats become a fresh Vector3 in the same component order in which they
        // were written.
        return new Vector3(surrogate.x, surrogate.y, surrogate.z);
    }

    public override void WriteJson (JsonWriter writer, object value, JsonSerializer serializer)
    {
        var vector = (Vector3) value;
        var surrogate = new Vector3Data();
        surrogate.x = vector.x;
        surrogate.y = vector.y;
        surrogate.z = vector.z;
        serializer.Serialize(writer, surrogate);
    }

    sealed class Vector3Data
    {
        public float x;
        public float y;
        public float z;
    }
}
