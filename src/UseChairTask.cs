/*
 * Passenger task that slides a chair out, seats the agent until rested, slides it back, then sends
 * the chair's SmartObject a Ready_Exit event before finishing. SitInChair and LeaveChair play the
 * slide sound and share ScootInChair, and Abort sends the same Ready_Exit event so the chair gets
 * it whether the task completes or is interrupted.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Needs;

using UnityEngine;
using UnityEngine.UI;
using Newtonsoft.Json;

using Agent;
//
// Uses the given chair, sliding it in and out
//
[System.Serializable()]
[JsonObject(IsReference=true)]
public class UseChairTask : PassengerTask{

	[JsonProperty]
	private PlaceableObject Chair;

	[JsonConstructor]
	protected UseChairTask() : base(){}

	public UseChairTask(Agent.Passenger _agent, PlaceableObject _chair){
		agent = _agent;
		Chair = _chair;
	}

	protected override void _Start(){
		this.actions.Add(() => { this.Async(this.UseChair()); });

		this.actions.Add(() => {
			Chair.GetComponent<SmartObject>().HandleEvent(agent, "Ready_Exit");
			this.MoveNext();
		});

		this.actions[this.curActionIndex]();
	}

	public static IEnumerator SitInChair(Passenger agent, PlaceableObject chair) {
		AkSoundEngine.PostEvent("Coffee_Chair_Slide", chair.gameObject);
		yield return ScootInChair(agent, chair, true);
	}

	public static IEnumerator LeaveChair(Passenger agent, PlaceableObject chair) {
		AkSoundEngine.PostEvent("Coffee_Chair_Slide", chair.gameObject);
		yield return ScootInChair(agent, chair, false);
	}

	private IEnumerator UseChair(){

		yield return SitInChair(agent, Chair);

		yield return GetSatisfied();

		yield return LeaveChair(agent, Chair);

	    MoveNext();
	}

	static private IEnumerator ScootInChair(Passenger agent, PlaceableObject _MyChair, bool forwards){
		var multi = forwards ? 1f : 0f; //back to the original position to move out
		// Forwards targets the original position plus 0.4 units along the facing direction;
		// backwards targets the original position itself, so leaving undoes the sit.
		var new_chair_pos = _MyChair.OriginalPosition + (Vector3)((PlaceableObject.FacingToV2(_MyChair.facing) * 0.4f) * multi);

		agent.OnMovement(PlaceableObject.FacingToV2(_MyChair.facing));
		while (_MyChair.position != new_chair_pos){
			_MyChair.transform.position = Vector3.MoveTowards(
				_MyChair.transform.position, new_chair_pos, GameTimer.tick);
			// The chair moves GameTimer.tick units per frame and the agent is snapped each frame
			// to the first marker returned for it, so the two move together.
			agent.transform.position = _MyChair.GetPossibleMarkers(agent)[0].worldPosition();
			yield return null;
		}

		agent.appearance.BendLegs(forwards);

	}

	IEnumerator GetSatisfied(){
		var rest = agent.needs.Find<Rest>();
		var frustration = agent.needs.Find<Frustration>();
		float total_time = 0f;

		// Loops until Rest reports satisfied and at least 300 game seconds have passed, lowering
		// the rest score and raising frustration at its own tick rate each frame.
		while (!rest.satisfied || total_time < 300f){
			rest.score = Mathf.Clamp01(rest.score + -0.1f * GameTimer.tick);
			frustration.score = Mathf.Clamp01(frustration.score + frustration.tick * GameTimer.tick);
			total_time += GameTimer.secondsDelta;
			yield return null;
		}
	}

	public override IEnumerator Abort(){
		Chair.GetComponent<SmartObject>().HandleEvent(agent, "Ready_Exit");
		yield return base.Abort();
	}

}
