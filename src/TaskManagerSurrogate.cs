/*
 * Writes every task held in the TaskManager's queues, queue by queue, as one flat JSON list. On
 * load it reads that list from the reader and returns the manager held by Game.current.tasks.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json;

#pragma warning disable 0162

public class TaskManagerSurrogate : JsonConverter
{

    public override bool CanConvert (Type objectType)
    {
        return objectType == typeof(TaskManager);
    }

    public override void WriteJson (JsonWriter writer, object value, JsonSerializer serializer)
    {
        var TaskManager = (TaskManager) value;
        List<Task> l = new List<Task>();

        // loop through queues
        foreach (var q in TaskManager.queues)
        {
            // loop through tasks
            foreach (var task in q.Value)
            {
                // Each queue entry's Value is the task; which queue it came from is not written.
                l.Add(task.Value);
            }
        }
        serializer.Serialize(writer, l);
    }

    public override object ReadJson (JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        var data = serializer.Deserialize<List<Task>>(reader);
        return Game.current.tasks;
    }
}
