/*
 * Saves and loads airlines by name through Newtonsoft.Json. On write, name, offers, interest and
 * resolution minutes are copied into a small private data object, and only that object is
 * serialized. On read, the data object is deserialized and merged into the first airline in
 * Game.current.airlines with the same name, rather than building a new one. So Game.current and
 * its airlines must exist before loading.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;



internal sealed class AirlineConverter : JsonConverter
{
    [JsonObject(IsReference = true)]
    private class AirlineData
    {
        public string name;
        public List<FlightSchema> offers;
        public float interest;
        public int resolutionMinutes;
    }
    public override bool CanConvert(Type objectType)
    {
        return objectType == typeof(Airline);
    }

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        AirlineData airlineData = serializer.Deserialize<AirlineData>(reader);
        foreach (Airline airline in Game.current.airlines)
        {
            if (airline.name == airlineData.name)
            {
                airline.offers = airlineData.offers;
                // Points each loaded offer back at the matched live airline.
                airline.offers.ForEach(e => e.airline = airline);
                airline.resolutionMinutes = airlineData.resolutionMinutes;
                return airline;
            }
        }


        // If no airline has the saved name, the value reads as null.
        return null;
    }

    // We don't need to serialize everything
    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
        Airline airline = value as Airline;
        AirlineData minimal = new AirlineData();
        minimal.name = airline.name;
        minimal.offers = airline.offers;
        minimal.interest = airline.interest;
        minimal.resolutionMinutes = airline.resolutionMinutes;
        serializer.Serialize(writer, minimal);
    }
}
