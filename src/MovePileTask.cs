/*
 * Moves a supply pile to a new position: the agent walks to the pile, grabs it, walks to the
 * target and drops it nearby. Each step is a coroutine that calls MoveNext when done. The task
 * expires once the pile's project is canceled, and on completion it notifies the pile.
 */
using System.Collections;
using System;
using Newtonsoft.Json;
using UnityEngine;

[Serializable]
[Newtonsoft.Json.JsonObject(IsReference = true)]
public class MovePileTask : ConstructionTask
{
    [JsonProperty]
    SupplyPile pile;

    public MovePileTask(SupplyPile pile, Vector2 position)
    {
        this.pile = pile;
        this.position = position;
    }

    public override bool isNotExpired() => !pile.project.isCanceled;
    public override bool ValidateAgent(Agent.BaseAgent agent) => true;

    protected override void _Start()
    {
        // Under instant build no action is queued and the task advances immediately, so the pile
        // is not carried.
        if (Game.current.bInstantBuild)
        {
            MoveNext();
            return;
        }
        actions.Add(() => agent.StartCoroutine(PickupPile()));
        actions.Add(() => agent.StartCoroutine(DropoffPile()));
        actions[curActionIndex].Invoke();
    }

    IEnumerator PickupPile()
    {
        while (!agent.mm.MoveTo(pile.transform.position))
        {
            agent.ShowThoughtBubble("卡住了！\n请开门");
            yield return Util.WaitForGameMinutes(5);
        }

        while (!agent.mm.isOnLocation)
            yield return null;

        agent.GrabObject(pile.prefab);
        MoveNext();
    }

    IEnumerator DropoffPile()
    {
        while (!agent.mm.MoveTo(position))
        {
            agent.ShowThoughtBubble("卡住了！\n请开门");
            yield return Util.WaitForGameMinutes(5);
        }

        while (!agent.mm.isOnLocation)
            yield return null;

        // The task advances only after the drop coroutine has finished.
        yield return agent.DropNearby(pile);
        MoveNext();
    }

    public override void OnDone()
    {
        pile.OnTaskCompleted(this);
        base.OnDone();
    }
}
