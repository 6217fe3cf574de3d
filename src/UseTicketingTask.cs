/*
 * Runs a passenger's visit to a ticketing object. For each checked bag there is a drop step and a
 * weigh step, and a ticket step follows at the end. Steps are lambdas in actions, started at
 * curActionIndex; each coroutine calls MoveNext when done. The bag field carries the dropped bag
 * from PutBagOnCounter to WeighBag, which checks it into the object's NetworkAttachable and clears
 * it. GetRidOfBag and StaffCheckBagNearby form another route, where the object's first ready staff
 * member carries the bag to a nearby active ticketing desk that has a consumer for it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using System.Linq;

[Serializable, JsonObject(IsReference = true)]
public class UseTicketingTask : PassengerTask
{
    [JsonProperty]
    Luggage bag;
    [JsonProperty]
    SmartObject ticketingObj;

    /// <summary>
    /// Used for JSON deserialization of the task and its JsonProperty fields.
    /// </summary>
    [JsonConstructor]
    UseTicketingTask() { }

    public UseTicketingTask(Agent.Passenger agent, SmartObject _ticketingObj)
    {
        this.agent = agent;
        ticketingObj = _ticketingObj;
    }

    public override IEnumerator Abort()
    {
        // A bag still in AgentDeparture state that the passenger is not carrying, such as one
        // dropped on the counter but not yet checked, is picked back up.
        foreach (Luggage bag in agent.checkedBags)
            if (!agent.carriedItems.Contains(bag.prefab) && bag.state == Luggage.State.AgentDeparture)
                agent.GrabObject(bag.prefab);

        ticketingObj.Unsubscribe(agent);
        yield break;
    }

    protected override void _Start()
    {
        // Bag steps are added only if this object offers CheckBags and the passenger has bags.
        // Each bag gets its own drop step followed by its own weigh step.
        if (ticketingObj.Effects(agent).ContainsKey(typeof(Needs.CheckBags)) && agent.hasCheckedBags && agent.checkedBags.Count > 0)
        {
            for (int i = 0; i < agent.checkedBags.Count; i++)
            {
                // Each lambda captures its own copy; capturing i directly would make every step
                // see the final loop value.
                int index = i;

                actions.Add(() => Async(PutBagOnCounter(index)));
                actions.Add(() => Async(WeighBag()));
            }
        }

        actions.Add(() => Async(GetTickets()));

        actions[this.curActionIndex]();
    }

    IEnumerator PutBagOnCounter(int index)
    {
        // Bags already past AgentDeparture are skipped, but MoveNext still runs so the paired
        // weigh step follows.
        if (agent.checkedBags[index].state != Luggage.State.AgentDeparture)
        {
            MoveNext();
            yield break;
        }

        yield return Util.WaitForGameMinutes(1);

        if (ticketingObj.gameObject.name == "售票台")
        {
            AkSoundEngine.PostEvent("TD_InUse", ticketingObj.gameObject);
        }

        bag = agent.checkedBags[index];
        agent.DropObject(bag.GetComponent<Prefab>(), true);

        MoveNext();
    }

    IEnumerator WeighBag()
    {
        // With no bag dropped, as after a skipped drop step, weighing only ends the CheckBags
        // need.
        if (bag == null)
        {
            agent.needs.Disable<Needs.CheckBags>();
            MoveNext();
            yield break;
        }

        // Falls back to the object's own position when it has no scale_location marker.
        Vector3 TheScaleLocation = ticketingObj.transform.position;
        Marker m = ticketingObj.placeableObject.GetMarker("scale_location");

        if (m != null)
            TheScaleLocation = m.worldPosition();

        while (Vector3.Distance(bag.transform.position, TheScaleLocation) > 0.01f)
        {
            // The bag slides one unit per tick onto the scale.
            bag.transform.position = Vector3.MoveTowards(bag.transform.position, TheScaleLocation, 1f * GameTimer.tick);
            yield return null;
        }

        SpriteRenderer r = bag.GetComponent<SpriteRenderer>();
        // Swaps the bag sprite for the name Util.ChangeBag derives with "Top".
        r.sprite = SpriteManager.Get(Util.ChangeBag(r.sprite.name, "Top"));
        
        yield return Async(Util.WaitForGameMinutes(UnityEngine.Random.Range(0.5f, 1.5f)));

        bag.Check(ticketingObj.GetComponent<NetworkAttachable>());
        bag = null;

        agent.needs.Disable<Needs.CheckBags>();
        MoveNext();
    }

    IEnumerator GetRidOfBag()
    {
        NetworkAttachable cur = ticketingObj.GetComponent<NetworkAttachable>();

        // With no bag, StaffCheckBagNearby skips its carrying block and only walks the staff
        // member back to their marker.
        if (bag == null)
        {
            yield return StaffCheckBagNearby(null);
            yield break;
        }

        // The bag is checked here directly when this object itself has a consumer for it.
        if (bag.FindConsumer(cur) != null)
        {
            bag.Check(cur);
            bag = null;
            yield break;
        }

        // Otherwise, up to five of the nearest active desks within 7.5 units are tried, closest
        // first. For example, desks at 2, 5 and 9 units give two candidates, tried at 2 and then
        // 5. If none takes the bag, it is checked into this object anyway.
        float maxDistance = 7.5f;
        int maxChecked = 5;

        List<TicketingDesk> desks = new List<TicketingDesk>();

        foreach (TicketingDesk item in MonoBehaviour.FindObjectsOfType<TicketingDesk>())
        {
            float distance = Vector2.Distance(item.transform.position, cur.transform.position);
            if (distance < maxDistance && item.connection.producer.isActive)
            {
                desks.Add(item);
            }
        }

        desks = desks.OrderBy(e => Vector2.Distance(e.transform.position, cur.transform.position)).ToList();

        for (int i = 0; i < Mathf.Min(desks.Count, maxChecked); i++)
        {
            TicketingDesk desk = desks[i];
            if (bag.FindConsumer(desk.connection) != null)
            {
                yield return Async(StaffCheckBagNearby(desk));

                if (bag == null)
                    yield break;
            }
        }

        bag.Check(cur);
        bag = null;

        yield break;
    }

    IEnumerator StaffCheckBagNearby(TicketingDesk desk)
    {
        Agent.Staff teamLeader = ticketingObj.readyStaff[0];

        if (bag != null)
        {
            Marker m = desk.GetComponent<PlaceableObject>().GetMarker("scale_location");

            // MoveTo is retried every 30 game seconds until it accepts the destination.
            while (!teamLeader.mm.MoveTo(m.worldPosition()))
                yield return Util.WaitForGameSeconds(30);

            // The staff member grabs only with empty hands and drops only when holding exactly one
            // item.
            if (teamLeader.carriedItems.Count == 0)
                teamLeader.GrabObject(bag.prefab);

            while (!teamLeader.mm.isOnLocation)
                yield return null;

            if (teamLeader.carriedItems.Count == 1)
                teamLeader.DropObject(bag.prefab);

            bag.Check(desk.connection);
            bag = null;
        }

        bool success = teamLeader.mm.MoveTo(teamLeader.marker.marker.worldPosition());

        while (!teamLeader.mm.isOnLocation)
            yield return null;

        // Once back on their marker, the staff member is turned to face the marker's direction.
        teamLeader.OnMovement(teamLeader.marker.marker.direction);

        MoveNext();
    }

    IEnumerator GetTickets()
    {
        yield return Util.WaitForGameMinutes(1);

        // Only objects not matching the counter name compared in PutBagOnCounter play the kiosk
        // sound; the counter plays its own sound when a bag is dropped.
        if (ticketingObj.gameObject.name != "售票台")
        {
            AkSoundEngine.PostEvent("Ticketing_Kiosk_Serving", ticketingObj.gameObject);
        }

        yield return Util.WaitForGameMinutes(1);

        agent.hasTickets = true;
        agent.needs.Disable<Needs.Tickets>();
        agent.satisfaction.Succeed<Needs.Tickets>();


        // Counts the check-in on the passenger's flight before signalling Ready_Exit to the
        // ticketing object.
        agent.flight.nDepartingCheckedIn++;

        ticketingObj.HandleEvent(agent, "Ready_Exit");
        MoveNext();

    }
}
