/*
 * Saves and restores DirtyFloorManager state: two static settings and the dirt percentage of the
 * singleton instance. Loading writes straight into those statics and into
 * DirtyFloorManager.instance rather than creating a new manager.
 */
using System;
using Newtonsoft.Json;

#pragma warning disable 0162

sealed class DirtyFloorManagerConverter : JsonConverter
{
    public override bool CanConvert (Type objectType)
    {
        return objectType == typeof(DirtyFloorManager);
    }

    public override object ReadJson (JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        var data = serializer.Deserialize<DirtyFloorManagerData>(reader);
        // These two settings are static, so loading changes them for the whole game, not for one
        // object.
        DirtyFloorManager.calcImpactInterval = data.calcImpactInterval;
        DirtyFloorManager.impactRetailHealthViolationThreshold = data.impactRetailHealthViolationThreshold;
        DirtyFloorManager.instance.PercentAirportDirty = data.PercentAirportDirty;
        // Returns the singleton, so the caller's reference points at the object that was just
        // updated.
        return DirtyFloorManager.instance;
    }

    public override void WriteJson (JsonWriter writer, object value, JsonSerializer serializer)
    {
        var data = new DirtyFloorManagerData();
        var instance = value as DirtyFloorManager;

        data.calcImpactInterval = DirtyFloorManager.calcImpactInterval;
        data.impactRetailHealthViolationThreshold = DirtyFloorManager.impactRetailHealthViolationThreshold;
        data.PercentAirportDirty = DirtyFloorManager.instance.PercentAirportDirty;

        serializer.Serialize(writer, data);
    }

    /// <summary>
    /// Plain float fields that Newtonsoft writes by name, giving
    /// {"calcImpactInterval":…,"impactRetailHealthViolationThreshold":…,"PercentAirportDirty":…}.
    /// </summary>
    sealed class DirtyFloorManagerData
    {
        public float calcImpactInterval;
        public float impactRetailHealthViolationThreshold;
        public float PercentAirportDirty;
    }
}
