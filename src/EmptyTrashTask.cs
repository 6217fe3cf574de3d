/*
 * Assigns a janitor either to empty a trash container or to carry a trash bag to the nearest
 * garbage zone with space. For bags, ValidateAgent picks that zone and stores it, so it must run
 * before _Start hands the zone to the janitor. OnReserve and OnDone set and clear the bag's busy
 * flag around the task. The actual work happens in the janitor's state machine once the single
 * action switches its state.
 */
using Newtonsoft.Json;
using UnityEngine;

[Newtonsoft.Json.JsonObject(IsReference = true)]
public class EmptyTrashTask : Task
{
    [JsonProperty]
	TrashContainer sourceContainer;
    [JsonProperty]
	TrashBag sourceBag;
	
	[JsonProperty]
	Agent.Janitor janitor;

    [JsonProperty]
    GarbageZone zone;
	
	// Ctor for serialization
	[JsonConstructor]
	protected EmptyTrashTask() {}
	
	public EmptyTrashTask(TrashContainer _container)
	{
		sourceContainer = _container;
	}

    public EmptyTrashTask(TrashBag _bag)
    {
        sourceBag = _bag;
    }

    public override void OnReserve()
    {
        if (sourceBag != null)
            sourceBag.busy = true;
    }

    public override bool ValidateAgent(Agent.BaseAgent agent)
    {
        if (sourceBag != null)
        {
            GarbageZone candidate = null;
            float candidateDistance = Mathf.Infinity;
            // Picks the zone with nAvailable above zero whose midpoint is closest to the agent in
            // straight-line distance; on a tie the first zone found wins. If no zone has room, the
            // agent is rejected.
            foreach (GarbageZone zone in Zone.FindAll<GarbageZone>())
            {
                if (zone.nAvailable > 0)
                {
                    float distance = Vector2.Distance(agent.transform.position, zone.GetMidpoint());
                    if (candidate == null || distance < candidateDistance)
                    {
                        candidate = zone;
                        candidateDistance = distance;
                    }
                }
            }

            if (candidate == null)
                return false;
            else
                zone = candidate;
        }

        return true;
    }

    protected override void _Start()
    {
        janitor = (Agent.Janitor)agent;

        if (sourceContainer != null)
        {

            actions.Add(() => {
                janitor.sourceContainer = sourceContainer;
                janitor.fsm.ChangeState(Agent.BaseAgent.State.EmptyGarbageBin);
            });
        }
        else if (sourceBag != null)
        {
            actions.Add(() => {
                // The bag's task reference is cleared at the moment the janitor takes it over.
                sourceBag.b_taskReference = null;

                janitor.sourceBag = sourceBag;
                janitor.zone = zone;
                janitor.fsm.ChangeState(Agent.BaseAgent.State.RemoveTrashBag);
            });
        }
        // When there is neither a container nor a bag, no action exists and the task finishes at
        // once.
        if (actions.Count > 0)
            actions[curActionIndex].Invoke();
        else
            OnDone();
    }

    public override void OnDone()
    {
        if (sourceBag != null)
            sourceBag.busy = false;
        base.OnDone();
    }
}
