/*
 * Runs one agent's manual baggage run by golf cart for a flight. When unloading, it carries
 * arriving bags from the gate or aircraft to the flight's indoor luggage location; when loading,
 * it collects checked bags from ticketing desks and brings them back. _Start pauses the agent's
 * state machine and queues a single action that starts the matching coroutine, which calls
 * MoveNext when the run ends. Progress lives in the JSON-saved fields, so a restarted coroutine
 * picks up where it stopped: a non-null cart skips fetching a new one, onOurWayBack skips the
 * drop-off, and desks shrinks as each desk is served.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// IsReference makes Json.NET write each shared object once and restore references to the same
/// instance, so flight, desks and cart resolve to the same objects other saved data points to.
/// </summary>
[JsonObject(IsReference = true)]
public class LuggageTask_Indoors : Task
{
    [JsonConstructor]
    public LuggageTask_Indoors() {}

    [JsonProperty]
    private Flight flight;
    [JsonProperty]
    private List<TicketingDesk> desks;
    [JsonProperty]
    private List<Prefab> bags = new List<Prefab>();
    /// <summary>
    /// True for the desk-to-aircraft run, false for unloading arrivals; it picks the coroutine, the
    /// status handling and the expiry rule.
    /// </summary>
    [JsonProperty]
    private bool isLoading;
    [JsonProperty]
    private GolfCart cart;
    /// <summary>
    /// Set once every bag has been dropped off, so a resumed unload drives straight back instead of
    /// repeating the drop-off.
    /// </summary>
    [JsonProperty]
    private bool onOurWayBack;

    public LuggageTask_Indoors(Flight flight, List<TicketingDesk> desks, bool isLoading)
    {
        this.flight = flight;
        this.desks = desks;
        this.isLoading = isLoading;
    }

    public override string ToString()
    {
        // Counts only bags still waiting for this run: Checked bags when loading, AgentArrival
        // bags when unloading.
        return "LuggageTask_Indoors " + (isLoading ? "(load" + flight.luggage.Count(e => e.state == Luggage.State.Checked) + ")"
                                          : "(unload" + flight.luggage.Count(e => e.state == Luggage.State.AgentArrival) + ")");
    }

    protected override void _Start() 
    {        
        agent.PauseFSM();

        if (isLoading) {
            actions.Add(() => agent.StartCoroutine(LoadBagsManually()));
        } else {
            actions.Add(() => agent.StartCoroutine(UnloadBagsManually()));
        }

        // Runs the action at curActionIndex right away; only one action is added here, so the
        // coroutine does the rest and ends with MoveNext.
        actions[curActionIndex]();    
    }

    /// <summary>
    /// ManualBaggageInbound is held from reservation until OnDone, and only for unloading runs.
    /// </summary>
    public override void OnReserve()
    {
        if (!isLoading)
            flight.addStatus(Flight.Status.ManualBaggageInbound);
    }

    public override void OnDone()
    {
        base.OnDone();

        if (!isLoading)
            flight.removeStatus(Flight.Status.ManualBaggageInbound);
    }

    /// <summary>
    /// The task stays valid unless the flight is departing or, for unloading, the flight has no
    /// luggage location to drive to.
    /// </summary>
    public override bool isNotExpired()
    {
        // Early exit
        if (flight.Departing)
            return false;

        if (!isLoading && flight.luggageLocation == null)
            return false;

        return true;
    }

    System.Collections.IEnumerator UnloadBagsManually()
    {
        if (cart == null)
        {
            agent.mm.MoveTo(gate_or_aircraft());
            while (!agent.mm.isOnLocation)
                yield return null;
            var obj = ObjectPool.current.Fetch("Vehicles/Golf Cart");
            obj.transform.position = agent.transform.position;
            cart = obj.GetComponent<GolfCart>();
        }
        // Unload time grows with the bag count: 10 arriving bags wait 0.5 + 10 × 0.3 = 3.5 game
        // minutes.
        yield return Util.WaitForGameMinutes(0.5f + flight.nArrivalBags * 0.3f);
        // Each arriving bag becomes visible, rides on the cart at a random offset within ±0.4 of
        // its centre, and is tracked by prefab in bags for the drop-off.
        foreach (var bag in flight.luggage.FindAll(e => e.state == Luggage.State.AgentArrival))
        {
            bag.renderer.enabled = true;
            bag.state = Luggage.State.AgentArrivalVisible;
            bag.transform.SetParent(cart.transform);
            bag.transform.localPosition = new Vector3(UnityEngine.Random.Range(-0.4f, 0.4f), UnityEngine.Random.Range(-0.4f, 0.4f), 0);
            bag.renderer.sortingLayerName = "Entities"; // shows up on top of golf cart
            agent.depth_sorter.Add(bag.GetComponent<Renderer>());
            bags.Add(bag.prefab);
        }

        flight.aircraft.BaggageUnloaded = true;

        cart.driver = agent;
        agent.appearance.HideTorso();

        // From here the cart's own movement manager drives, with the agent as driver and its torso
        // hidden.
        Agent.MovementManager mm = cart.GetComponent<Agent.MovementManager>();
        mm.hackNoForces = true;

        // Drive to the luggage location once
        if (!onOurWayBack)
        {
            // Goes zone-first when the luggage location lies in a zone, then heads to the nearest
            // walkable grid cell.
            Zone zone = Zone.FindAt(flight.luggageLocation.Value);
            if (zone != null)
            {
                mm.MoveTo(zone);
                while (!mm.isOnLocation)
                    yield return null;
            }

            Vector2 nearest;
            mm.FindNearestWalkable(flight.luggageLocation.Value, out nearest);

            // While no grid path exists, it shows a bubble and retries every 5 game minutes,
            // recomputing the nearest walkable cell each time.
            while (!mm.MoveToGrid(nearest))
            {
                cart.ShowThoughtBubble("Stuck!");
                yield return Util.WaitForGameMinutes(5);
                mm.FindNearestWalkable(flight.luggageLocation.Value, out nearest);
            }

            while (!mm.isOnLocation)
                yield return null;

            // Actually put the bags in
            while (bags.Count > 0)
            {
                // Bags are taken from the front and leave the list before being placed, so the
                // list holds only bags still on the cart.
                yield return null;
                var bag = bags[0];
                bags.Remove(bag);
                if (bag != null)
                {
                    agent.depth_sorter.Remove(bag.GetComponent<Renderer>());
                    var utility = bag.GetComponent<LuggageUtility>();
                    utility.enabled = true;
                    utility.luggage.state = Luggage.State.AgentArrivalUtility;
                    // The bag is detached with its world position kept, then handed to its
                    // LuggageUtility with state AgentArrivalUtility.
                    bag.transform.SetParent(null, worldPositionStays: true);
                    var proposed_position = nearest;
                    // Picks random points within ±1.5 of nearest until one is both walkable and
                    // indoors; while the game is paused the point is not re-rolled, so the loop
                    // only waits.
                    do
                    {
                        if (GameTimer.Speed > 0)
                        {
                            // Add a jiggle to look more natural
                            var jiggle = 1.5f;
                            proposed_position = nearest + new Vector2(UnityEngine.Random.Range(-jiggle, jiggle), UnityEngine.Random.Range(-jiggle, jiggle));
                        }
                        yield return null; // yield here ensures it makes forward progress, regardless of walkability asserts
                    } while (!Game.current.Map().IsWalkable(Game.current.WorldToGameCoords(proposed_position))
                    || !Game.current.Map().IsProperty(Cell.Property.Indoors, Game.current.WorldToGameCoords(proposed_position)));
                    bag.transform.position = proposed_position;
                    // Each placement costs 10 game seconds.
                    yield return Util.WaitForGameSeconds(10);
                }
                yield return null; // Maintain forward progress
            }

            yield return null;
            onOurWayBack = true;
        }

        // back to gate
        bool success = mm.MoveTo(gate_or_aircraft());
        if (!success)
            Debug.Log("而且……无法开回");
        while (!mm.isOnLocation)
            yield return null;
        yield return Util.WaitForGameMinutes(2);

        ObjectPool.current.Dispose(cart.gameObject);
        agent.appearance.ShowTorso();

        MoveNext();
    }

    System.Collections.IEnumerator LoadBagsManually()
    {
        if (cart == null)
        {
            agent.mm.MoveTo(gate_or_aircraft());
            while (!agent.mm.isOnLocation)
                yield return null;
            var obj = ObjectPool.current.Fetch("Vehicles/Golf Cart");
            obj.transform.position = agent.transform.position;
            cart = obj.GetComponent<GolfCart>();
        }

        cart.driver = agent;
        agent.appearance.HideTorso();

        Agent.MovementManager mm = cart.GetComponent<Agent.MovementManager>();
        mm.hackNoForces = true;

        // Reattaches bags already collected, so they ride on this cart when the run starts with a
        // non-empty list.
        foreach (var bag in bags)
            bag.transform.SetParent(cart.transform);    

        // Serves desks in list order and removes each only after its bags are loaded, so a resumed
        // run restarts at the first unserved desk.
        while (desks.Count > 0)
        {
            // Move to ticketing desk collection point (not ideal but it is what it is)
            mm.MoveTo(desks[0].transform.position);
            // Don't necessarily need to wait if we're already super close
            while (!mm.isOnLocation)
            {
                yield return null;
                // Stops early once the cart is within 1 unit of the desk rather than waiting for
                // the path to finish.
                var distance = Vector2.Distance(cart.transform.position, desks[0].transform.position);
                if (distance < 1)
                {
                    mm.StopImmediate();
                    break;
                }

            }
            // Load all bags destined for desk
            for (int i = 0; i < flight.luggage.Count; i++)
            {
                // Picks up Checked bags routed to this desk's connection: the route is cleared,
                // the state becomes CheckedPending, and each pickup costs 30 game seconds.
                var bag = flight.luggage[i];
                if (bag != null && bag.state == Luggage.State.Checked && bag.destination == desks[0].connection)
                {
                    bag.destination = null;
                    bag.renderer.enabled = true;
                    bag.state = Luggage.State.CheckedPending;
                    bag.transform.SetParent(cart.transform);
                    bag.transform.localPosition = new Vector3(UnityEngine.Random.Range(-0.4f, 0.4f), UnityEngine.Random.Range(-0.4f, 0.4f), 0);
                    bags.Add(bag.prefab);
                    yield return Util.WaitForGameSeconds(30);
                }
            }
            // Done with this processing
            desks.RemoveAt(0);
        }

        // back to gate
        mm.MoveTo(gate_or_aircraft());
        while (!mm.isOnLocation)
            yield return null;
        yield return Util.WaitForGameMinutes(2); // simulate them taking the bags off the cart

        // After 2 game minutes at the gate, it empties the cart and the list, returns the cart to
        // the pool and marks the aircraft BaggageLoadedIndoors.
        cart.RemoveChildren();
        bags.Clear();
        ObjectPool.current.Dispose(cart.gameObject);
        agent.appearance.ShowTorso();

        flight.aircraft.addStatus(Agent.Aircraft.Status.BaggageLoadedIndoors);

        MoveNext();
    }

    /// <summary>
    /// Shared destination for both runs: the gate's passenger entry point, or the aircraft itself
    /// when no gate is assigned.
    /// </summary>
    Vector2 gate_or_aircraft()
    {
        if (flight.gate == null)
            return flight.aircraft.transform.position;
        else
            return flight.gate.paxEntryPosition;
    }
}
