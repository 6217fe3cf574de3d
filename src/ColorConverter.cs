/*
 * Converts a Unity Color to and from a JSON object holding its four float channels (r, g, b, a),
 * using a small private data class.
 */
using Newtonsoft.Json;
using System;
using UnityEngine;

internal sealed class ColorConverter : JsonConverter
{
    private class ColorData
    {
        public float r;
        public float g;
        public float b;
        public float a;
    }
    public override bool CanConvert(Type objectType)
    {
        return objectType == typeof(Color);
    }

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        ColorData colorData = serializer.Deserialize<ColorData>(reader);
        // A channel missing from the JSON stays at its float default of 0, so an omitted "a" gives
        // a fully transparent color.
        return new Color(colorData.r, colorData.g, colorData.b, colorData.a);
    }

    // Only the raw channel values are serialized.
    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
        Color color = (Color)value;
        ColorData colorData = new ColorData();
        colorData.r = color.r;
        colorData.g = color.g;
        colorData.b = color.b;
        colorData.a = color.a;
        serializer.Serialize(writer, colorData);
    }
}
