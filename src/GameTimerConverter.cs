/*
 * Saves the GameTimer singleton as five doubles: the running totals of real seconds and game
 * seconds, and the times of its next hourly, noon and midnight updates. On load it writes those
 * values back into GameTimer.instance. The three next-update times are stored and restored as they
 * are, not recomputed from the totals, so they stay in step with the restored clock.
 */
using System;
using Newtonsoft.Json;

#pragma warning disable 0162

sealed class GameTimerConverter : JsonConverter
{
    public override bool CanConvert (Type objectType)
    {
        return objectType == typeof(GameTimer);
    }

    public override object ReadJson (JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        var data = serializer.Deserialize<GameTimerData>(reader);
        GameTimer.instance.totalRealTimeSeconds = data.totalRealTimeSeconds;
        GameTimer.instance.totalGameSeconds = data.totalGameSeconds;
        GameTimer.instance.next_hourly_update = data.next_hourly_update;
        GameTimer.instance.next_daily_noon_update = data.next_daily_noon_update;
        GameTimer.instance.next_daily_midnight_update = data.next_daily_midnight_update;
        // Returns the existing singleton, so loading never creates a second timer.
        return GameTimer.instance;
    }

    public override void WriteJson (JsonWriter writer, object value, JsonSerializer serializer)
    {
        var data = new GameTimerData();
        data.totalRealTimeSeconds = GameTimer.instance.totalRealTimeSeconds;
        data.totalGameSeconds = GameTimer.instance.totalGameSeconds;
        data.next_hourly_update = GameTimer.instance.next_hourly_update;
        data.next_daily_noon_update = GameTimer.instance.next_daily_noon_update;
        data.next_daily_midnight_update = GameTimer.instance.next_daily_midnight_update;

        serializer.Serialize(writer, data);
    }

    sealed class GameTimerData
    {
        public double totalRealTimeSeconds;
        public double totalGameSeconds;
        public double next_hourly_update;
        public double next_daily_noon_update;
        /// <summary>
        /// Holds the time of the next midnight update on the same clock as the values above, as it
        /// was when the game was saved.
        /// </summary>
        public double next_daily_midnight_update;
    }
}
