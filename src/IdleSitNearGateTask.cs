/*
 * Passenger task that walks the agent toward the first desk at its flight's gate, then queues a
 * GoUseTask for a nearby available smart object that affects Rest before finishing.
 */
using UnityEngine;
using System.Collections;
using Newtonsoft.Json;

/// <summary>
/// Passenger will go to the gate and sit somewhere nearby
/// </summary>
[JsonObject(IsReference=true)]
[System.Serializable()]
public class IdleSitNearGateTask : PassengerTask {
	
	[JsonConstructor]
	protected IdleSitNearGateTask() : base(){
	}

	public IdleSitNearGateTask(Agent.Passenger agent){
		this.agent = agent;
	}

	protected override void _Start(){
		this.actions.Add(() => { this.Async(this.SitNearGate()); });
		this.actions[this.curActionIndex]();
	}

	private IEnumerator SitNearGate(){
		var deskPosition = this.agent.flight.gate.assignedDesks[0].transform.position;
		this.agent.mm.MoveTo(deskPosition);
		// Waiting stops once the mover reports arrival or the agent is within 5 units of the desk,
		// whichever comes first.
		while (!this.agent.mm.isOnLocation && Vector2.Distance(deskPosition, this.agent.transform.position) > 5){
			yield return null;
		}

		SmartObject found = null;
		foreach (var smart in ObjectCache.instance.smartObjects){
			var dist = Vector2.Distance(this.agent.transform.position, smart.transform.position);
			// Takes the first match in cache order within 10 units, not the nearest; with no match
			// nothing is queued.
			if (dist < 10 && smart.IsAvailable(this.agent) && smart.Effects(this.agent).ContainsKey(typeof(Needs.Rest))){
				found = smart;
				break;
			}
		}
		if (found != null){
			this.agent.tr.Add(new GoUseTask(found, false));
		}
		this.MoveNext();
	}

}
