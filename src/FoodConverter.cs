/*
 * Writes a Food as just its name string and on load resolves that name through
 * FoodManager.instance.Find, so a save refers to existing foods rather than holding copies of
 * them.
 */
using System;
using Newtonsoft.Json;

#pragma warning disable 0162

sealed class FoodConverter : JsonConverter
{
    public override bool CanConvert (Type objectType)
    {
        return objectType == typeof(Food);
    }

    public override object ReadJson (JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        var name = serializer.Deserialize<string>(reader);
        return FoodManager.instance.Find(name);
    }

    public override void WriteJson (JsonWriter writer, object value, JsonSerializer serializer)
    {
        var food = (Food) value;
        serializer.Serialize(writer, food.name);
    }
}
