/*
 * Saves a ConstructionMaterial as a small object holding only its name. On load it turns that name
 * back into a material through ConstructionMaterial.Find, so no new material is built.
 */
using System;
using Newtonsoft.Json;

#pragma warning disable 0162

sealed class ConstructionMaterialConverter : JsonConverter
{
    public override bool CanConvert (Type objectType)
    {
        return objectType == typeof(ConstructionMaterial);
    }

    public override object ReadJson (JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        var data = serializer.Deserialize<ConstructionMaterialData>(reader);
        // A JSON null gives a null material; any other value is looked up by its name.
        return data == null ? null : ConstructionMaterial.Find(data.name);
    }

    public override void WriteJson (JsonWriter writer, object value, JsonSerializer serializer)
    {
        var data = new ConstructionMaterialData();
        data.name = (value as ConstructionMaterial).name;
        serializer.Serialize(writer, data);
    }

    sealed class ConstructionMaterialData
    {
        public string name;
    }
}
