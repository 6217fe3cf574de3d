/*
 * Hands a dirty floor to a janitor: the single action stores the floor on the janitor and switches
 * its state machine to CleanFloors, which does the actual cleaning.
 */
using Newtonsoft.Json;
using UnityEngine;

[Newtonsoft.Json.JsonObject(IsReference = true)]
public class CleanFloorsTask : Task
{
    [JsonProperty]
	DirtyFloor sourceFloor;

    [JsonProperty]
	Agent.Janitor janitor;
	
	// Ctor for serialization
	[JsonConstructor]
	protected CleanFloorsTask() {}
	
	public CleanFloorsTask(DirtyFloor _floor)
	{
		sourceFloor = _floor;
	}
	
	protected override void _Start()
	{
		janitor = (Agent.Janitor)agent;
		
		actions.Add(() => {
			janitor.sourceFloor = sourceFloor;
			agent.fsm.ChangeState(Agent.BaseAgent.State.CleanFloors);
		});
		actions[curActionIndex].Invoke();
	}
}
