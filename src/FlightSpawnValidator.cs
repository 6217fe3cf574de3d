/*
 * Decides when and onto which runway a flight's aircraft may spawn, then reserves runway and gate
 * for it. shouldValidateReadyForSpawn paces retries and says when to give up, SelectRunway makes
 * one attempt and fills selectedRunway, and OnSpawn uses that runway to queue and reserve. reason
 * holds text for the last outcome, while flight.reason gets a status the flight can report.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

[Serializable]
public class FlightSpawnValidator
{

    /// <summary>
    /// Up to 14 attempts, each at least 6 game minutes after the previous one.
    /// </summary>
    int maxAttempts = 14;
    int attemptInterval = 6;
    public Vector2 requiredRunwaySize;
    public Vector2 footprint;
    public int attempts;
    private int nextAttemptAt;
    private bool succeeded;


    /// <summary>
    /// Filled by the map's CanBeOpened check.
    /// </summary>
    [NonSerialized]
    List<String> Errors = new List<string>();
    public Runway selectedRunway;
    public string reason;


    /// <summary>
    /// Lets Json.NET create an instance when deserializing.
    /// </summary>
    [JsonConstructor]
    private FlightSpawnValidator()
    { }

    public FlightSpawnValidator(Agent.Aircraft resource)
    {
        requiredRunwaySize = resource.MinRunwaySize;
        footprint = resource.footprint;

    }
    public bool shouldValidateReadyForSpawn(Flight flight, out bool justGiveUp)
    {
        justGiveUp = attempts >= maxAttempts;
        if (justGiveUp)
        {
            reason = "maxAttempts exceeded";
            return false;
        }
        // Gives up once the clock is more than 60 minutes past arrival: arrivalTime 600 expires at
        // minute 661.
        justGiveUp = (GameTimer.Minute - 60) > flight.arrivalTime;
        if (justGiveUp)
        {
            flight.reason = Flight.StatusReason.Expired;
            reason = "已过期";
            return false;
        }
        // nextAttemptAt starts at 0, so the first check is ready at once.
        return nextAttemptAt <= GameTimer.Minute;
    }

    public bool SelectRunway(Flight flight)
    {
        // Success is sticky: later calls return true without checking anything again.
        if (succeeded == true)
            return true;
        if (attempts >= maxAttempts)
            return false;
        attempts++;
        // Counted and rescheduled before any check, so failed attempts also use up the limit and
        // wait 6 minutes.
        nextAttemptAt = GameTimer.Minute + attemptInterval;
        if (!(Game.current.Map().CanBeOpened(ref Errors)))
        {
            Debug.Log("Airport cannot be opened");
            reason = "Airport cannot be opened";
            flight.reason = Flight.StatusReason.AirportInvalid;
            return false;
        }

        // The flight needs a gate that is functional and idle.
        if (flight.gate == null || (flight.gate != null && (!flight.gate.IsFunctional() || flight.gate.isIdle == false)))
        {
            flight.reason = Flight.StatusReason.Gate;
            reason = "no gate is ready";
            return false;
        }

        IList<Runway> finalCandidates = new List<Runway>();
        foreach (Runway runway in Runway.All)
        {
            if (runway.IsSizeBigEnough(requiredRunwaySize) &&
                runway.IsFunctional() &&
                (flight.flightSchema.time_block != FlightSchema.TimeBlock.Night ||
                 runway.lightsEnabled))
            {
                finalCandidates.Add(runway);
            }
        }

        if (finalCandidates.Count == 0)
        {
            reason = "no runway candidates";
            flight.reason = Flight.StatusReason.Runway;
            return false;
        }
        if (finalCandidates.Count == 1)
        {
            selectedRunway = finalCandidates[0];
        }
        else
        {
            //with respect to wind direction
            List<Runway> ordered = finalCandidates.OrderBy(runway =>
                    runway.BestWindVector(true)
            ).ToList();

            // Randomly select one among the best 4.
            selectedRunway = ordered[UnityEngine.Random.Range(0, Mathf.Min(4, ordered.Count))];
        }

        if (!(selectedRunway.CanReserveAll3DNodes(null) && check_nearby_runway()))
        {
            flight.reason = Flight.StatusReason.Runway;
            return false;
        }

        // With wind intensity above 0.7 and no ILS, each attempt has a 10 percent chance to
        // decline.
        if (Wind.Intensity01 > 0.7f && !selectedRunway.hasILS)
        // Severe weather without ILS: some flights yield.
        {
            if (RandomInstance.rand.NextDouble() < 0.1)
            {
                reason = "yield severe weather";
                flight.reason = Flight.StatusReason.Weather;
                return false;
            }
        }

        flight.reason = Flight.StatusReason.None;
        reason = "成功";
        return succeeded = true;        


    }

    public bool OnSpawn(AircraftGate gate, Agent.Aircraft aircraft)
    {
        // Queued at urgent priority before the reservations; ReserveGate is tried whatever the
        // runway result, and either failure releases the runway.
        selectedRunway.Enqueue(aircraft, Runway.URGENT_PRIORITY);
        bool bReservedRunway = selectedRunway.Reserve(aircraft);
        bool bReservedGate = aircraft.flight.ReserveGate();
        if (!bReservedRunway)
        {
            Debug.Log("OnSpawn failed to secure runway.");
            selectedRunway.Release(aircraft);
            aircraft.flight.reason = Flight.StatusReason.Runway;
            return false;
        }
        if (!bReservedGate)
        {
            Debug.Log("OnSpawn failed to reserve gate " + gate.name + ".");
            selectedRunway.Release(aircraft);
            aircraft.flight.reason = Flight.StatusReason.Gate;
            return false;
        }
        aircraft.Log("Runway+Gate reserved.");
        return true;
    }

    /// <summary>
    /// Passes as soon as any one adjacent node has no future collisions within 1000 time steps or
    /// is locked; it fails only when every node has collisions and is unlocked, or there are no
    /// adjacent nodes.
    /// </summary>
    private bool check_nearby_runway()
    {
        foreach (var node in selectedRunway.AdjacentNodes3D())
        {
            var collisions = CooperativeAstar.ReservationTable.instance.AllFutureCollisions(node, GameTimer.CurrentTimeStep, 1000);
            if (collisions.Count == 0 || CooperativeAstar.ReservationTable.instance.IsNodeLocked(node, GameTimer.CurrentTimeStep, null))
            {
                return true;
            }

        }
        reason = "collision near runway";
        return false;
    }
}
