/*
 * Saves the Spawner singleton's counters, tech settings, spawn timing and vehicle lists, and
 * restores them into Spawner.instance on load. The priority queue is flattened to a list of
 * vehicles when writing. When reading, each vehicle is enqueued again under its own priority, so
 * the queue order is rebuilt from priorities, not from list position. A list field that is null in
 * the save is skipped, and the instance keeps the list it already holds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json;

#pragma warning disable 0162

sealed class SpawnerConverter : JsonConverter
{
    public override bool CanConvert (Type objectType)
    {
        return objectType == typeof(Spawner);
    }

    public override object ReadJson (JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        var data = serializer.Deserialize<SpawnerData>(reader);

        // Scalar counters are copied straight onto the live singleton.
        Spawner.instance.t_spawned = data.t_spawned;
        Spawner.instance.t_spawnCooldown = data.t_spawnCooldown;

        // for backwards compat
        Spawner.instance.tech_nBuses = data.tech_nBuses;
        // assume if fewer than 100 bus capacity we're loading old data so use new defaults instead
        Spawner.instance.tech_busCapacity = Mathf.Max(data.tech_busCapacity, 100);
        Spawner.instance.tech_nSpawnNodes = data.tech_nSpawnNodes;
        Spawner.instance.tech_nDespawnNodes = data.tech_nDespawnNodes;

        // The next-spawn times are restored as saved, not recomputed from the intervals restored
        // below.
        Spawner.instance.next_car_at = data.next_car_at;
        Spawner.instance.next_bus_at = data.next_bus_at;
        Spawner.instance.bus_interval = data.bus_interval;
        Spawner.instance.car_interval = data.car_interval;

        // A null here means the list was absent from the save, so the spawner's current list is
        // left in place.
        if(data.inboundDropoffs != null) {
            Spawner.instance.inboundDropoffVehicles = data.inboundDropoffs;
        }
        if(data.inboundPickup_Tasks != null) {
            Spawner.instance.inboundPickup_Tasks = data.inboundPickup_Tasks;
            // Walks backwards so that removing an entry does not shift the entries still to be
            // visited. A task whose agent is null is dropped, while a null entry itself is kept.
            for(int i = Spawner.instance.inboundPickup_Tasks.Count - 1; i >= 0; i--) {
                var task = Spawner.instance.inboundPickup_Tasks[i];
                if(task != null && task.agent == null) // ignore erroneous data during development
                    Spawner.instance.inboundPickup_Tasks.Remove(task);
            }
        }
        if(data.inboundPickup_Vehicles != null) {
            Spawner.instance.inboundPickup_Vehicles = data.inboundPickup_Vehicles;
        }
        // The loaded vehicles are added to the live queue without clearing it first, so any
        // vehicles already queued stay alongside them.
        if(data.queue != null) {
            foreach(var item in data.queue) {
                // The order comes from the priorities. For example, vehicles saved as A with
                // priority 5 and then B with priority 1 come back ordered by those priorities,
                // whatever their order in the list.
                Spawner.instance.queue.Enqueue(item.priority, item);
            }
        }

        return Spawner.instance;
    }

    public override void WriteJson (JsonWriter writer, object value, JsonSerializer serializer)
    {
        var data = new SpawnerData();
        data.t_spawned = Spawner.instance.t_spawned;
        data.t_spawnCooldown = Spawner.instance.t_spawnCooldown;

        data.tech_nBuses = Spawner.instance.tech_nBuses;
        data.tech_busCapacity = Spawner.instance.tech_busCapacity;
        data.tech_nSpawnNodes = Spawner.instance.tech_nSpawnNodes;
        data.tech_nDespawnNodes = Spawner.instance.tech_nDespawnNodes;

        data.next_car_at = Spawner.instance.next_car_at;
        data.next_bus_at = Spawner.instance.next_bus_at;

        data.bus_interval = Spawner.instance.bus_interval;
        data.car_interval = Spawner.instance.car_interval;

        // These lists are assigned by reference, so the serializer writes the spawner's live lists
        // as they stand.
        data.inboundDropoffs = Spawner.instance.inboundDropoffVehicles;
        data.queue = new List<Agent.Vehicle>();
        // Only each entry's Value, the vehicle, is saved. On load the vehicle's own priority field
        // is used to enqueue it again.
        foreach(var item in Spawner.instance.queue) {
            data.queue.Add(item.Value);
        }

        data.inboundPickup_Tasks = Spawner.instance.inboundPickup_Tasks;
        data.inboundPickup_Vehicles = Spawner.instance.inboundPickup_Vehicles;

        serializer.Serialize(writer, data);
    }

    sealed class SpawnerData
    {
        public int t_spawned;
        public int t_spawnCooldown;
        public int tech_nBuses;
        public int tech_busCapacity;
        public int tech_nSpawnNodes;
        public int tech_nDespawnNodes;
        public int next_car_at;
        public int next_bus_at;
        public int bus_interval;
        public int car_interval;

        /// <summary>
        /// Queued vehicles in the order the queue enumerated them; their priorities travel inside
        /// each vehicle.
        /// </summary>
        public List<Agent.Vehicle> queue;
        public List<Agent.Vehicle> inboundDropoffs;
        public List<GetPickedUpTask> inboundPickup_Tasks;
        public List<Agent.Vehicle> inboundPickup_Vehicles;
    }
}
