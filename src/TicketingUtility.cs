/*
 * Ticketing smart object that lowers the Tickets need. The object with the given desk name also
 * lowers CheckBags, while every other object plays a running-kiosk sound from `Start`. Passengers
 * receive a `UseTicketingTask`.
 */
using UnityEngine;
using System.Collections.Generic;

public class TicketingUtility : SmartObject {
    protected override void Start() {
        base.Start();
        if (name != "售票台") {
            AkSoundEngine.PostEvent("Ticketing_Kiosk_Running", gameObject);
        }
    }

    public override Dictionary<System.Type, float> Effects(Agent.BaseAgent agent) {
        base.Effects(agent);
        if (name == "售票台") {
            effects[typeof(Needs.CheckBags)] = -1f;
        }
        effects[typeof(Needs.Tickets)] = -1f;
        return effects;
    }

    public override PassengerTask GetTask(Agent.Passenger agent) {
        return new UseTicketingTask(agent, this);
    }

    protected override bool Ready_FixedUpdate(Agent.Passenger cur){
        base.Ready_FixedUpdate(cur);
        // This override never reports completion itself.
        return false;
    }
}
