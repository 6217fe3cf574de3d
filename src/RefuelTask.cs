/*
 * Sends a fuel truck agent to refuel an aircraft. On start it gives the truck the aircraft and the
 * nearest finished fuel tank whose fuel level is above what the aircraft requires. It then queues
 * two actions that switch the agent's state machine to Pickup and then to Dropoff, and runs the
 * one at the current action index.
 */
using Newtonsoft.Json;
using System;
using UnityEngine;

using Agent;
using static Agent.BaseAgent;

[JsonObject(IsReference = true)]
public class RefuelTask : Task
{
    [JsonProperty] public Aircraft aircraft;
    [JsonProperty] public bool unload;

    [JsonConstructor]
    protected RefuelTask() { }
    public RefuelTask(Aircraft _aircraft) { aircraft = _aircraft; }

    /// <summary>
    /// The task stays valid only while the aircraft's flight is not departing.
    /// </summary>
    public override bool isNotExpired() { return !aircraft.flight.Departing; }

    private FuelTank ChooseBestFuelTank()
    {
        FuelTank best = null;
        float leastDist = float.PositiveInfinity;

        foreach (FuelTank f in UnityEngine.Object.FindObjectsOfType<FuelTank>())
        {
            if (f.GetComponent<PlaceableObject>().constructionState != PlaceableObject.ConstructionState.Finished)
                continue;
            // The test is strict, so a tank holding exactly the required amount is skipped too.
            if (f.FuelLevel <= aircraft.RequiredFuelAmount)
                continue;

            float d = Vector2.Distance(f.transform.position, aircraft.transform.position);
            if (d < leastDist)
            {
                leastDist = d;
                best = f;
            }
        }
        // This is null when no tank qualifies, and the null is passed to the truck unchanged.
        return best;
    }

    protected override void _Start()
    {
        var fueltruck = agent.GetComponent<FuelTruck>();
        fueltruck.aircraft = aircraft;
        fueltruck.tank = ChooseBestFuelTank();
        actions.Add(GetFuel());
        actions.Add(SetFuel());
        actions[curActionIndex].Invoke();
    }

    Action GetFuel()
    {
        return () =>
        {
            agent.fsm.ChangeState(State.Pickup, false);
        };
    }

    Action SetFuel()
    {
        return () =>
        {
            agent.fsm.ChangeState(State.Dropoff, false);
        };
    }
}
