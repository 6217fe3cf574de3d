/*
 * Sends a passenger to the flight gate's entry position and, when hook is 1, boards them there.
 * Boarding raises the aircraft's capacity count (unless the flight has departed), marks the
 * aircraft boarded when the count reaches the departing number, satisfies the boarding need,
 * counts the passenger in today's report and returns the passenger object to the pool.
 */
using System.Collections;
using Newtonsoft.Json;
using UnityEngine;

[System.Serializable]
[Newtonsoft.Json.JsonObject(IsReference = true)]
public class DespawnTask : PassengerTask
{
    [JsonProperty]
    Vector2 position;

    [JsonProperty]
    int hook;

    [JsonConstructor]
    protected DespawnTask() {}

    public DespawnTask(Agent.Passenger _agent, Vector2 position, int hook=0)
    {
        agent = _agent;
        this.position = position;
        this.hook = hook;
    }

    protected override void _Start()
    {
        actions.Add(() => Async(MoveToDespawn()));
        // With hook 0 only the walk is queued, so the task ends at the gate without boarding.
        if (hook == 1)
            actions.Add(() => OnBoarded());

        actions[curActionIndex].Invoke();
    }

    IEnumerator MoveToDespawn()
    {
        agent.mm.MoveTo(agent.flight.gate.paxEntryPosition);
        while (!agent.mm.isOnLocation)
            yield return null;
        MoveNext();
    }

    void OnBoarded()
    {
        if (!agent.flight.Departed)
        {
            var aircraftController = agent.flight.aircraft;
            // This is a pre-increment: with nDeparting 3, the third passenger to board makes n
            // equal 3 and sets Boarded.
            var n = ++aircraftController.currentCapacity;

            if (n == agent.flight.nDeparting)
                agent.flight.aircraft.Boarded = true;
        }

        agent.satisfaction.Succeed<Needs.BoardFlight>();
        Game.current.TodaysReportData().BoardedFlight++;
        ObjectPool.current.Dispose(agent.gameObject);
    }
}
