/*
 * Writes a Vector2 as an object holding only its x and y floats and builds a new Vector2 from them
 * on load, so the JSON for a vector is just {"x":…,"y":…}.
 */
using System;
using UnityEngine;
using Newtonsoft.Json;

#pragma warning disable 0162

sealed class Vector2Converter : JsonConverter
{
    public override bool CanConvert (Type objectType)
    {
        return objectType == typeof (Vector2);
    }

    public override object ReadJson (JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        var surrogate = serializer.Deserialize<Vector2Data>(reader);
        // A new value is built from the two stored floats; an existing value is not reused.
        return new Vector2(surrogate.x, surrogate.y);
    }

    public override void WriteJson (JsonWriter writer, object value, JsonSerializer serializer)
    {
        var vector = (Vector2) value;
        var surrogate = new Vector2Data();
        surrogate.x = vector.x;
        surrogate.y = vector.y;
        serializer.Serialize(writer, surrogate);
    }

    sealed class Vector2Data
    {
        public float x;
        public float y;
    }
}
