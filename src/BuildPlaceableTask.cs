/*
 * Runs one worker's part of a construction project for a single supply pile: the agent fetches
 * from the pile, walks to the job position, then works on either a road node or a placeable until
 * the required time has passed. Each step is a coroutine queued in actions by _Start, and each one
 * calls MoveNext when it finishes, so the steps run in the order they were added. With instant
 * build on, the fetch and walk steps advance at once and the work step lasts one second or is
 * skipped. On completion the pile is notified and the map is flagged modified.
 */
using System.Collections;
using UnityEngine;

[Newtonsoft.Json.JsonObject(IsReference = true)]
public class BuildPlaceableTask : ConstructionTask
{
    /// <summary>
    /// The pile supplies both the material and, through pile.project, the construction project
    /// being worked on.
    /// </summary>
    public SupplyPile pile;

    public BuildPlaceableTask(SupplyPile pile, Vector2 jobLocation)
    {
        this.pile = pile;
        this.position = jobLocation;
    }

    public override bool isNotExpired() => true;
    public override bool ValidateAgent(Agent.BaseAgent agent) => true;

    protected override void _Start()
    {
        // Queue order matters, since MoveNext steps through the list: fetch, then walk, then work.
        // Only the action at curActionIndex is invoked here.
        actions.Add(() => agent.StartCoroutine(GetSupplies()));
        actions.Add(() => agent.StartCoroutine(GetToPosition()));
        // A project with no placeable but with a pile material is treated as road work. Every
        // other case goes through BuildPlaceable, which handles a missing placeable itself.
        if (pile.project.placeableObject == null && pile.material != null)
            actions.Add(() => agent.StartCoroutine(BuildRoadNode()));
        else
            actions.Add(() => agent.StartCoroutine(BuildPlaceable()));
        actions[curActionIndex].Invoke();
    }

    public override void OnReserve()
    {
        // The footprint indicator changes on reservation for road-node projects and for placeables
        // that are not piecewise; piecewise placeables keep their indicator here.
        if (pile.project.roadNode != null || pile.project.placeableObject.constructionType != PlaceableObject.ConstructionType.Piecewise)
        {
            pile.project.ChangeFootprintIndicatorToStatus();
        }
    }

    IEnumerator GetSupplies()
    {
        if (Game.current.bInstantBuild)
        {
            MoveNext();
            yield break;
        }

        // MoveTo returns false while no path exists. The agent then shows a thought bubble and
        // retries every five game minutes until a move starts.
        while (!agent.mm.MoveTo(pile.transform.position))
        {
            agent.ShowThoughtBubble("卡住了！\n请开门");
            yield return Util.WaitForGameMinutes(5);
        }

        // Polls each frame until the movement manager reports arrival.
        while (!agent.mm.isOnLocation)
            yield return null;

        // The pile is decremented only after the agent has actually reached it.
        pile.Decrement();
        MoveNext();
    }

    IEnumerator GetToPosition()
    {
        if (Game.current.bInstantBuild)
        {
            MoveNext();
            yield break;
        }

        while (!agent.mm.MoveTo(position))
        {
            agent.ShowThoughtBubble("卡住了！\n请开门");
            yield return Util.WaitForGameMinutes(5);
        }

        while (!agent.mm.isOnLocation)
            yield return null;

        MoveNext();
    }

    IEnumerator BuildRoadNode()
    {
        AkSoundEngine.PostEvent("CON_OBJ_Heavy_Play", agent.gameObject);

        // Instant build shortens the work to one second instead of skipping it, so the project
        // still receives elapsed time.
        float required_duration = pile.material.ConstructionTime;
        if (Game.current.bInstantBuild)
            required_duration = 1;
        float progress = 0;
        // Each frame adds GameTimer.secondsDelta both to local progress and to the project, so the
        // project can receive slightly more than the duration. For example, duration 10 with
        // deltas of 3 runs four frames and reports 12.
        while (progress < required_duration)
        {
            progress += GameTimer.secondsDelta;

            pile.project.ConstructionElapsed(GameTimer.secondsDelta);
            (agent as Agent.Workman).DoWorkAnimation();
            yield return null;
        }

        AkSoundEngine.PostEvent("CON_OBJ_Heavy_Stop", agent.gameObject);

        (agent as Agent.Workman).KillWorkAnimation();
        MoveNext();
    }

    IEnumerator BuildPlaceable()
    {
        // With no placeable there is nothing to build, so the step stops the work animation and
        // ends.
        if (pile.project.placeableObject == null)
        {
            (agent as Agent.Workman).KillWorkAnimation();
            MoveNext();
            yield break;
        }

        if (Game.current.bInstantBuild)
        {
            MoveNext();
            yield break;
        }

        if (pile.project.placeableObject.constructionType == PlaceableObject.ConstructionType.Piecewise)
            AkSoundEngine.PostEvent("CON_OBJ_Heavy_Play", agent.gameObject);
        else
            AkSoundEngine.PostEvent("CON_OBJ_Small_Play", agent.gameObject);

        pile.project.placeableObject.SetConstructionState(PlaceableObject.ConstructionState.Construction);
        // Piecewise placeables take the material's construction time per pile, while all others
        // take the object's own constructionDuration.
        float required_duration = pile.project.placeableObject.constructionType == PlaceableObject.ConstructionType.Piecewise ? pile.material.ConstructionTime : pile.project.placeableObject.constructionDuration;
        float progress = 0;
        while (progress < required_duration)
        {
            progress += GameTimer.secondsDelta;

            pile.project.ConstructionElapsed(GameTimer.secondsDelta);
            (agent as Agent.Workman).DoWorkAnimation();
            yield return null;
        }

        // Guarded again before choosing the stop sound, which matches the start sound picked for
        // the same construction type.
        if (pile.project.placeableObject != null)
        {
            if (pile.project.placeableObject.constructionType == PlaceableObject.ConstructionType.Piecewise)
                AkSoundEngine.PostEvent("CON_OBJ_Heavy_Stop", agent.gameObject);
            else
                AkSoundEngine.PostEvent("CON_OBJ_Small_Stop", agent.gameObject);
        }

        (agent as Agent.Workman).KillWorkAnimation();
        MoveNext();
    }

    public override void OnDone()
    {
        // The pile is notified and the map flagged modified before the base completion runs.
        pile.OnTaskCompleted(this);
        Game.current.Map().SetModified();
        base.OnDone();
    }
}
