using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Rest smart object that advertises a 0.2 rest reduction. An object whose name contains the given
/// literal hands out a `UseChairTask` on its placeable object; any other hands out a `UseBenchTask`
/// on itself.
/// </summary>
public class RestUtility : SmartObject {
    public override Dictionary<System.Type, float> Effects(Agent.BaseAgent agent){
        base.Effects(agent);
        effects[typeof(Needs.Rest)] = -0.2f;
        return effects;
    }

    public override PassengerTask GetTask(Agent.Passenger agent) {
        if (this.name.Contains("椅子")) {
            return new UseChairTask(agent, placeableObject);
        }
        else {
            return new UseBenchTask(agent, this, true);
        }
    }
}
