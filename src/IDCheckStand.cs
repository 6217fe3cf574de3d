/*
 * ID check stand that passengers queue at. Once the stand is staffed and a passenger has waited
 * long enough, it sends them on to a bag scanner in the same zone. If no scanner is usable, it
 * clears their security need on the spot. It can be assigned to queue geometry. It is refused only
 * by a security zone that fails its requirements, or by a zone of another type.
 */
using Agent;
using System;
using System.Collections.Generic;
using UnityEngine;

public class IDCheckStand : SmartObject, IAssignable {
	private float scale;

	public void OnAssignment(IAssignable other, bool created) {
		// nothing actually happens		
	}
	public List<Type> AssignableTo() {
		var ret_me = new List<Type>();
		ret_me.Add(typeof(SmartQueueGeometry));
		return ret_me;
	}

	public string Name { get { return "ID检查站"; } }
	public override bool IsAvailable(Agent.Passenger agent) {
		if (!base.IsAvailable(agent)) return false;
		// No zone is allowed. Only a security zone that fails its requirements makes the stand
		// unavailable.
		var z = Zone.FindAt(GameCoord()); //it's ok if we're null
		if (z != null && z.type == Zone.ZoneType.Security && !z.MeetsRequirements()) return false;
		return true;
	}

	public override bool IsFunctional(bool realtime = false) {
		if (!realtime && FunctionalErrors != null) return FunctionalErrors.Count == 0;
		base.IsFunctional(realtime);
		// Standing in no zone passes here. Only a zone of a non-Security type adds the error.
		if (Zone.FindAt(GameCoord()) != null && Zone.FindAt(GameCoord()).type != Zone.ZoneType.Security) {
			FunctionalErrors.Add("需要安全区");
		}
		return FunctionalErrors.Count == 0;
	}
	public override System.Collections.Generic.Dictionary<Type, float> Effects(Agent.BaseAgent agent) {
		base.Effects(agent);
		// Only passengers holding tickets get their Security need lowered, by 1.
		if ((agent as Agent.Passenger).hasTickets) effects[typeof(Needs.Security)] = -1f; //this seems pretty arbitrary to the player, but okay...
		return effects;
	}

	protected override void Ready_Enter(Passenger agent) {
		base.Ready_Enter(agent);
		// Takes the wait scale when the passenger becomes ready, so the threshold below stays
		// fixed for that passenger.
		scale = WaitScale;
	}

	protected override bool Ready_FixedUpdate(Passenger cur) {
		base.Ready_FixedUpdate(cur);
		// Waits for a staffed stand and more than scale × 45 of waiting; with a WaitScale of 2
		// that is 90. The scanner search is scoped to this stand's zone. Returns true once the
		// passenger is dealt with, and false while they are still waiting.
		if (IsStaffed() && t_start[cur] > scale * 45f) {
			cur.needs.SetScope(GetZone(), typeof(BagScannerUtility));
			SmartObject bag_scanner = cur.needs.FindBestObject();
			if (bag_scanner != null) { //send them to scanner
				cur.tr.Add(new GoUseTask(bag_scanner, true));
			} else { //skip all of the security, the scanner doesn't work
				// With no scanner found, the passenger's security need is disabled and counted as
				// a success. Their flight's secured-departure count also goes up when they have a
				// flight.
				Debug.Log("No BagScanner ready - pax skipping extra countermeasures!");
				cur.needs.Disable<Needs.Security>();
				cur.satisfaction.Succeed<Needs.Security>();
				if (cur.flight != null) cur.flight.nDepartingSecured++; // must be on a flight!
			}
			return true;
		}
		return false;
	}
	GameObject IAssignable.gameObject {
		get {
			return this.gameObject;
		}
	}
} // IDCheckStand
