/*
 * Saves Wind's averaged vector and the target of Wind.instance. On load it writes the saved vector
 * into both Wind.vector and Wind.avgVector, restores the target, and returns the existing
 * instance.
 */
using System;
using UnityEngine;
using Newtonsoft.Json;

#pragma warning disable 0162

public class WindSurrogate : JsonConverter
{

    public override bool CanConvert (Type objectType)
    {
        return objectType == typeof(Wind);
    }

    public override void WriteJson (JsonWriter writer, object value, JsonSerializer serializer)
    {
        var wind = (Wind) value;
        var data = new WeatherData();
        // Only the average is saved, so right after a load the current vector and the average
        // start out equal.
        data.vector = Wind.avgVector;
        data.target = Wind.instance.target;

        serializer.Serialize(writer, data);
    }

    public override object ReadJson (JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        var data = serializer.Deserialize<WeatherData>(reader);
        Wind.vector = data.vector;
        Wind.avgVector = data.vector;
        Wind.instance.target = data.target;
        return Wind.instance;
    }

    sealed class WeatherData
    {
        public Vector2 vector;
        public Vector2 target;
    }
}
