/*
 * Passenger task that walks to the nearest pickup zone, registers with the Spawner as ready, then
 * waits for an attached vehicle and climbs in. Its three coroutines are queued in _Start in order.
 * WaitForVehicle calls MoveNext once a one-hour countdown sets LEAVENOW, leading to the fallback,
 * which unregisters through Abort, walks to map origin and returns the agent to the object pool.
 * pickupVehicle changes only through SetPickupVehicle, Abort or deserialization, and vehicleReady
 * needs that vehicle's pickupElapsedTime to be positive.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json;

[JsonObject(IsReference = true)]
public class GetPickedUpTask : PassengerTask
{
    [JsonProperty]
    Agent.Vehicle pickupVehicle;

    [JsonIgnore]
    public Zone zone = null;

    /// <summary>
    /// Set only by FrustrationFallbackTimer; read at the top of every wait loop and in the wander
    /// stop condition.
    /// </summary>
    bool LEAVENOW = false;

    [JsonConstructor]
    protected GetPickedUpTask() { }

    public GetPickedUpTask(Agent.Passenger _agent)
    {
        agent = _agent;
    }

    protected override void _Start()
    {
        actions.Add(() => { Async(GetToZone()); }); //0
        actions.Add(() => { Async(WaitForVehicle()); });//1
        actions.Add(() => { Async(OnTimeoutLeaveAirport()); }); //2 catastrophic vehicle failure fallback
        // Starts at curActionIndex rather than always at the first action.
        actions[curActionIndex]();
    }

    IEnumerator GetToZone()
    {
        // Retries every 5 game minutes until a pickup zone exists and MoveTo accepts it; a refused
        // move clears zone so the closest zone is searched again.
        while(zone == null)
        {
            zone = Zone.GetClosestZone(agent.transform.position, Zone.ZoneType.Pickups);
            
            if(zone == null)
            {
                agent.ShowThoughtBubble("pickups?");
                yield return Util.WaitForGameMinutes(5);
                continue;
            }
            
            if (!agent.mm.MoveTo(zone))
            {
                agent.ShowThoughtBubble("stuck");
                zone = null;
                yield return Util.WaitForGameMinutes(5);
                continue;
            }
            //Moved;
            while (!agent.mm.isOnLocation)
                yield return null;
            break;
        }
            
        // Registration happens only after the agent has arrived at the zone.
        Spawner.instance.AddReadyPickup(this);
        MoveNext();
        yield break;
    }

    IEnumerator WaitForVehicle()
    {
        // Started on the agent rather than through Async, so the countdown runs alongside the wait
        // loop below.
        agent.StartCoroutine(FrustrationFallbackTimer());

        if (pickupVehicle == null)
            Spawner.instance.AddReadyPickup(this);

        while (true)
        {
            agent.Log("PickupTask.WaitForVehicle");

            if(LEAVENOW)
            {
                MoveNext();
                yield break;
            }

            // car isn't ready there yet
            if (!vehicleReady())
            {
                yield return null; // no seriously, without this, unity can freeze for infinity.
                agent.Log("PickupTask.NotYetReady -> Wander");
                // Wanders until a vehicle is ready or the timer fires; the loop then re-checks
                // both.
                yield return Async(agent.mm.WanderNearby(
                    () => { return vehicleReady() || LEAVENOW; }
                ));
            }

            if (!vehicleReady() )
            {
                yield return null; // no seriously, without this, unity can freeze for infinity. brrr>>??
                agent.Log("PickupTask.KeepWandering");
            }
            else {
                agent.Log("PickupTask.READY");

                // walk up to it's position
                agent.mm.MoveTo(pickupVehicle.transform.position);
                while (!agent.mm.isOnLocation)
                    yield return null;

                // try to get in the car
                agent.Log("PickupTask.TryEnter");

                if (pickupVehicle == null) // Car got removed before we could get in
                { 
                    // Goes back on the Spawner's ready list and returns to the pickup zone before
                    // looping, so the wait starts over.
                    Spawner.instance.AddReadyPickup(this);
                    
                    if (zone == null)
                        zone = Zone.GetClosestZone(agent.transform.position, Zone.ZoneType.Pickups);

                    if (zone != null && agent.mm.MoveTo(zone))
                    {
                        //Moved;
                        while (!agent.mm.isOnLocation)
                            yield return null;
                    }

                    agent.Log("PickupTask.EnterFailed");
                    yield return null;
                    continue;
                }

                // A successful Enter ends the coroutine without MoveNext, so the fallback action
                // is not reached.
                if (pickupVehicle.Enter(this))
                {
                    agent.Log("PickupTask.Despawn w00t");
                    yield break;
                }

                Debug.LogError("Shouldn't get here. [1]");
                yield return null;
            } 
        }
    }

    IEnumerator FrustrationFallbackTimer() {
        // Subtracts GameTimer.secondsDelta from 3600 each frame; for example, at 60 per frame it
        // fires after 60 frames.
        float timer = 1 * 60 * 60; // 1 hour

        while(true) {
            timer -= GameTimer.secondsDelta;
            if( timer <= 0) {
                LEAVENOW = true;
                yield break;
            }
            yield return null;
        }
    }

    IEnumerator OnTimeoutLeaveAirport()
    {
        // clean up the pick up
        yield return Abort();
        
        // leave the airport
        while (!agent.mm.MoveTo(new Vector2(0, 0)))
        {
            // Retries the walk to map origin every 5 game minutes until MoveTo accepts it.
            agent.ShowThoughtBubble("stuck");
            yield return Util.WaitForGameMinutes(5);
            continue;
        }
        //Moved;
        while (!agent.mm.isOnLocation)
            yield return null;


        // despawn
        agent.gameObject.SetActive(false);
        // Deactivated first, then handed back to the pool rather than destroyed.
        ObjectPool.current.Dispose(agent.gameObject);
    }

    public override IEnumerator Abort()
    {
        Spawner.instance.RemoveReadyPickup(this);

        if (pickupVehicle != null)
            pickupVehicle.pickupPassengerTasks.Remove(this);
        
        // Cleared after detaching, so vehicleReady reports false and WaitForVehicle re-registers
        // if it runs again.
        pickupVehicle = null;
        yield break;
    }

    
    public void SetPickupVehicle(Agent.Vehicle vehicle)
    {
        pickupVehicle = vehicle;
    }

    bool vehicleReady()
    {
        return pickupVehicle != null && pickupVehicle.pickupElapsedTime > 0;
    }

}
