/*
 * Moves supply piles from a supply truck to its target zone. _Start registers two actions, walking
 * to the truck and then carrying the first pile to the zone, and runs the one at curActionIndex.
 * Each coroutine ends with MoveNext. If the zone is missing, full, or the drop does not park the
 * pile, the agent takes the pile back and reinserts it at the front of the truck's list. A laborer
 * walks back to the truck after a successful drop, and on completion the task removes itself from
 * movePileTasks.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Agent;

using Newtonsoft.Json;



[System.Serializable]
[Newtonsoft.Json.JsonObjectAttribute(IsReference = true)]
public class UnloadSupplyTruck : ConstructionTask
{
    [JsonProperty]
    private SupplyTruck truck;
    [JsonProperty]
    private SupplyPile pile;

    public UnloadSupplyTruck(SupplyTruck truck)
    {
        this.truck = truck;
    }

    public override bool isNotExpired()
    {
        return truck != null;
    }

    public override bool ValidateAgent(BaseAgent agent)
    {
        // A laborer qualifies only for its own truck; a workman qualifies when within 15 units of
        // the truck.
        return (agent is Laborer && (agent as Laborer).truck == truck) || (agent is Workman && Vector2.Distance(truck.transform.position, agent.transform.position) < 15);
    }

    protected override void _Start()
    {
        actions.Add(delegate
        {
            agent.StartCoroutine(PickupPile());
        });
        actions.Add(delegate
        {
            agent.StartCoroutine(DropoffPile());
        });

        // Runs whichever action curActionIndex points at, not necessarily the first.
        actions[curActionIndex].Invoke();
    }

    IEnumerator PickupPile()
    {
        // A false result from MoveTo means no route yet; the agent shows a thought bubble and
        // retries every five game minutes.
        while (!agent.mm.MoveTo(truck.transform.position))
        {
            agent.ShowThoughtBubble("卡住了！\n请开门");
            yield return Util.WaitForGameMinutes(5f);
        }
        while (!agent.mm.isOnLocation)
        {
            yield return null;
        }

        MoveNext();
    }

    IEnumerator DropoffPile()
    {
        // A pile already held is reused; otherwise the first pile is taken off the truck and made
        // visible.
        if (pile == null)
        {
            pile = truck.piles[0];
            pile.gameObject.SetActive(true);
            truck.piles.RemoveAt(0);
        }
        
        agent.GrabObject(pile.prefab);

        if (truck.targetZone == null || truck.targetZone.nAvailable <= 0)
        {
            yield return OnOverflowCapacity();
            yield break;
        }

        yield return agent.DropNearby(pile, truck.targetZone, Mathf.Infinity);

        // isParked is read through IStorageMember; true means the drop landed in storage and the
        // pile is delivered.
        if (((IStorageMember)pile).isParked)
        {
            pile.OnDelivered();
        }
        else
        {
            yield return OnOverflowCapacity();
            yield break;
        }

        if (agent is Laborer)
        {
            while (!agent.mm.MoveTo(truck.transform.position))
            {
                yield return Util.WaitForGameMinutes(10);
            }
            while (!agent.mm.isOnLocation)
            {
                yield return null;
            }
        }

        MoveNext();
    }

    IEnumerator OnOverflowCapacity()
    {
        while (!agent.mm.MoveTo(truck.transform.position))
        {
            agent.ShowThoughtBubble("stuck!");
            yield return Util.WaitForGameMinutes(5f);
        }
        while (!agent.mm.isOnLocation)
        {
            yield return null;
        }

        // Drop the object
        agent.DropObject(pile.prefab, false);

        // Put it back on the truck
        pile.gameObject.SetActive(false);
        // Inserted at index 0 so the same pile is taken next.
        truck.piles.Insert(0, pile);
        pile = null;

        MoveNext();
    }

    public override void OnDone()
    {
        // Unregisters from the truck before the base cleanup runs.
        truck.movePileTasks.Remove(this);

        base.OnDone();
    }
}
