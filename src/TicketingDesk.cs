/*
 * Ticketing desk utility that sets the CheckBags and Tickets need effects to -1, can be assigned
 * only to a SmartQueueGeometry, and sends any luggage routed to its connection to lost when it is
 * destroyed outside of quitting.
 */
using System;
using System.Collections.Generic;
using Agent;
using UnityEngine;

[Serializable]
public class TicketingDesk : TicketingUtility, IAssignable {
    public void OnAssignment(IAssignable other, bool created) {

    }

    public List<Type> AssignableTo() {
        List<Type> assignments = new List<Type>();
        assignments.Add(typeof(SmartQueueGeometry));
        return assignments;
    }

    public new string Name { get { return "售票台"; } }

    public override Dictionary<Type, float> Effects(BaseAgent agent) {
        base.Effects(agent);

        effects[typeof(Needs.CheckBags)] = -1;
        effects[typeof(Needs.Tickets)] = -1;

        return effects;
    }

    /// <summary>
    /// Skipped while quitting; otherwise every Luggage in the scene bound for this desk's
    /// connection is set lost.
    /// </summary>
    protected override void OnDestroy() {
        if (Game.isQuitting) {
            return;
        }

        base.OnDestroy();

        Luggage[] bags = GameObject.FindObjectsOfType<Luggage>();
        for (int i = 0; i < bags.Length; i++) {
            if (bags[i].destination == connection) {
                bags[i].SetLost("TicketingDesk destroyed");
            }
        }
    }

    GameObject IAssignable.gameObject {
        get { return base.gameObject; }
    }
}
