/*
 * Sends a staff member to the flight's first assigned gate desk and holds them there for the
 * aircraft's boarding duration.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Agent;
using Newtonsoft.Json;

[JsonObject(IsReference = true)]
public class StaffBoardingTask : Task {
	[JsonProperty]
	private Aircraft aircraft;

	[JsonProperty]
	private GateAgentDesk desk;

	[JsonProperty]
	private int doneBoardingAt = 0;

	[JsonConstructor]
	public StaffBoardingTask() {} // used for deserialization 

	public StaffBoardingTask(Aircraft aircraft){
		this.aircraft = aircraft;
		desk = aircraft.flight.gate.assignedDesks[0];
	}

	public override bool ValidateAgent(BaseAgent agent){
		// A desk with zero staff accepts any agent; otherwise only the staff reserved for it can
		// take the task.
		if(desk.nStaffMembers == 0) return true;
		if(desk.reservedStaff.Contains(agent.GetComponent<Staff>())) return true;

		return false;
	}

	protected override void _Start(){
		agent.PauseFSM ();
		actions.Add(() => agent.StartCoroutine(GetThere()));
		actions.Add(() => agent.StartCoroutine(DoBoarding()));

		actions[curActionIndex]();
	}
	
	private IEnumerator GetThere(){
		// Current work is stopped first; then the desk is assigned with priority 10000000.
		if ((agent as Staff).rank != null) {
			yield return (agent as Staff).StopWorking();
		}

		(agent as Staff).rank = new Staff.ObjectRank {smartObject = desk, priority = 10000000};

		agent.fsm.ChangeState(BaseAgent.State.MoveToWork, false);
		// and there we wait until moveToWork finishes
	}
	
	private IEnumerator DoBoarding(){
		// Zero means unset. The deadline is serialized, so a resumed task keeps it: at minute 600
		// with duration 30 it is 630, a resume at 615 waits 15, and past 630 there is no wait.
		if (doneBoardingAt == 0) {
			doneBoardingAt = GameTimer.Minute + (int)aircraft.BoardingDuration;
		}
		if(doneBoardingAt > GameTimer.Minute) yield return Util.WaitForGameMinutes(doneBoardingAt - GameTimer.Minute);
		this.MoveNext();
	}
}
