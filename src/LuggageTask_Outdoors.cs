using System.Collections;
using System.Collections.Generic;
using Agent;
using MonsterLove.StateMachine;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// A luggage car's run between an aircraft and the outdoor routing stations. Unloading (made with
/// a carousel) takes the arrival bags off the aircraft and puts them on the conveyor from the
/// station to that carousel. Loading collects the flight's checked bags waiting at each station
/// and loads them into the aircraft. With IsReference the aircraft, stations and bags keep their
/// identity on load, and onOurWay lets a loaded task skip the collecting it already did.
/// </summary>
[JsonObject(IsReference = true)]
public class LuggageTask_Outdoors : Task
{
    /// <summary>
    /// Game seconds to move one bag on or off the car.
    /// </summary>
    const float SECONDS_PER_BAG = 10f;
    /// <summary>
    /// Longest wait at a station for bags still on the belt toward it.
    /// </summary>
    const float MAX_BELT_WAIT_MINUTES = 30f;

    [JsonProperty] private Aircraft aircraft;
    [JsonProperty] private Flight flight;
    [JsonProperty] private List<LuggageRoutingStation> stations;
    [JsonProperty] private BaggageCarousel carousel;
    [JsonProperty] private bool isLoading;
    [JsonProperty] private List<Prefab> bags = new List<Prefab>();
    [JsonProperty] private bool onOurWay;

    [JsonConstructor]
    protected LuggageTask_Outdoors() { }

    /// <summary>
    /// Unloads the aircraft's arrival bags through the station to the carousel.
    /// </summary>
    public LuggageTask_Outdoors(Aircraft aircraft, List<LuggageRoutingStation> stations, BaggageCarousel carousel)
    {
        this.aircraft = aircraft;
        this.flight = aircraft.flight;
        this.stations = stations;
        this.carousel = carousel;
        this.isLoading = false;
    }

    /// <summary>
    /// Loads the flight's checked bags from the stations into the aircraft.
    /// </summary>
    public LuggageTask_Outdoors(Aircraft aircraft, List<LuggageRoutingStation> stations)
    {
        this.aircraft = aircraft;
        this.flight = aircraft.flight;
        this.stations = stations;
        this.isLoading = true;
    }

    public override string ToString()
    {
        return "LuggageTask_Outdoors " + (isLoading ? "(load " : "(unload ") + bags.Count + ")";
    }

    public override bool isNotExpired()
    {
        return flight != null && !flight.Departing && !flight.Canceled;
    }

    /// <summary>
    /// The car works in the Task state while one coroutine does the run; it calls MoveNext when the
    /// bags are delivered.
    /// </summary>
    protected override void _Start()
    {
        agent.fsm.ChangeState(BaseAgent.State.Task, StateTransition.Overwrite, true);
        if (isLoading) {
            actions.Add(() => agent.StartCoroutine(LoadBags()));
        } else {
            actions.Add(() => agent.StartCoroutine(UnloadBags()));
        }
        actions[curActionIndex]();
    }

    IEnumerator UnloadBags()
    {
        if (!onOurWay)
        {
            yield return DriveTo(Util.NearestDriveablePosition(agent.transform.position, aircraft.transform.position));
            // The aircraft spawns its arrival bags one a frame after docking.
            while (flight.nSpawnedArrivalBags < flight.nArrivalBags)
                yield return null;
            foreach (var bag in flight.luggage.FindAll(e => e.state == Luggage.State.AgentArrival))
            {
                bag.state = Luggage.State.AgentArrivalPending;
                PutOnCar(bag);
                yield return Util.WaitForGameSeconds(SECONDS_PER_BAG);
            }
            aircraft.BaggageUnloaded = true;
            onOurWay = true;
        }

        var station = stations.Count > 0 ? stations[0] : null;
        if (station != null)
            yield return DriveTo(station.SurroundingRoadnodes());

        while (bags.Count > 0)
        {
            var bag = TakeOffCar();
            if (bag == null) continue;
            // Without the station or the carousel the bags have nowhere to go.
            if (station == null || carousel == null || station.connection.producer == null || carousel.connection.consumer == null)
            {
                bag.SetLost("LuggageTask_Outdoors: station or carousel gone");
                continue;
            }
            bag.renderer.enabled = true;
            bag.StartConveyor(station.connection.producer, carousel.connection.consumer);
            // Off the car the bag stands on the road; it starts at the station's end of the belt.
            bag.mm.resetPosition = true;
            yield return Util.WaitForGameSeconds(SECONDS_PER_BAG);
        }

        MoveNext();
    }

    IEnumerator LoadBags()
    {
        if (!onOurWay)
        {
            // Stations are consumed from the front, so a loaded task resumes at the one it was on.
            while (stations.Count > 0)
            {
                var station = stations[0];
                if (station != null)
                {
                    yield return DriveTo(station.SurroundingRoadnodes());
                    float give_up_at = GameTimer.Minute + MAX_BELT_WAIT_MINUTES;
                    while (station != null && GameTimer.Minute < give_up_at
                        && flight.luggage.Exists(e => e.state == Luggage.State.MoveToRouter && e.destination == station.connection))
                        yield return null;
                    if (station != null)
                    {
                        foreach (var bag in flight.luggage.FindAll(e => e.state == Luggage.State.ReadyRouter && e.destination == station.connection))
                        {
                            bag.state = Luggage.State.AfterRouter;
                            bag.destination = null;
                            PutOnCar(bag);
                            yield return Util.WaitForGameSeconds(SECONDS_PER_BAG);
                        }
                    }
                }
                stations.RemoveAt(0);
            }
            onOurWay = true;
        }

        yield return DriveTo(Util.NearestDriveablePosition(agent.transform.position, aircraft.transform.position));
        while (bags.Count > 0)
        {
            var bag = TakeOffCar();
            if (bag == null) continue;
            yield return Util.WaitForGameSeconds(SECONDS_PER_BAG);
            // Loaded into the hold: the bag's trip is done.
            bag.SetSuccess();
        }
        aircraft.addStatus(Aircraft.Status.BaggageLoadedOutdoors);

        MoveNext();
    }

    /// <summary>
    /// Retries every 5 game minutes while no route exists.
    /// </summary>
    IEnumerator DriveTo(Vector2 position)
    {
        var vm = (agent as Vehicle).vm;
        while (!vm.DriveTo(position))
        {
            agent.ShowThoughtBubble("stuck!");
            yield return Util.WaitForGameMinutes(5);
        }
        while (!vm.isOnLocation)
            yield return null;
    }

    IEnumerator DriveTo(List<RoadNode> nodes)
    {
        var vm = (agent as Vehicle).vm;
        while (!vm.DriveTo(nodes))
        {
            agent.ShowThoughtBubble("stuck!");
            yield return Util.WaitForGameMinutes(5);
        }
        while (!vm.isOnLocation)
            yield return null;
    }

    void PutOnCar(Luggage bag)
    {
        agent.GrabObject(bag.prefab, true);
        bag.renderer.enabled = true;
        bag.transform.localPosition = new Vector3(Random.Range(-0.3f, 0.3f), Random.Range(-0.3f, 0.3f), 0);
        bags.Add(bag.prefab);
    }

    /// <summary>
    /// Null for a bag that was lost or pooled meanwhile.
    /// </summary>
    Luggage TakeOffCar()
    {
        var prefab = bags[0];
        bags.RemoveAt(0);
        if (prefab == null) return null;
        var bag = prefab.GetComponent<Luggage>();
        if (bag == null || bag.flight != flight)
        {
            agent.carriedItems.Remove(prefab);
            return null;
        }
        agent.DropObject(prefab, false);
        return bag;
    }
}
