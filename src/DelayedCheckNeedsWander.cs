/*
 * Runs a one-step passenger task. It first marks the Boredom need as idle. A departing passenger
 * who has a gate and has finished Security then walks back to within 5 units of the gate's first
 * desk. After that the passenger wanders indoors within 5 units and the task advances.
 */
using System.Collections;
using UnityEngine;
using Newtonsoft.Json;

[System.Serializable]
[JsonObject(IsReference = true)]
public class DelayedCheckNeedsWander : PassengerTask {

    [JsonConstructor]
    DelayedCheckNeedsWander() {
    }

    public DelayedCheckNeedsWander(Agent.Passenger _agent) {
        agent = _agent;
    }

    protected override void _Start() {
        actions.Add(() => {
            Async(DoWander());
        });
        actions[curActionIndex]();
    }

    IEnumerator DoWander () {
        agent.needs.Find<Needs.Boredom>((Needs.Boredom need) => {
            need.OnDoingNothing();
        });
        
        // Move back within range of their gate desk
        if (!agent.isArrival && agent.flight.gate != null && agent.needs.lifecycle.isNeedDone(typeof(Needs.Security))) {
            Vector2 target = agent.flight.gate.assignedDesks[0].transform.position;
            if (Vector2.Distance(agent.transform.position, target) > 5f) {
                if (agent.mm.MoveTo(target, null)) {
                    // The loop checks distance every frame and exits only once the agent is within
                    // 5 units, however long the walk takes.
                    while (Vector2.Distance(agent.transform.position, target) > 5f) {
                        yield return null;
                    }
                } else {
                    Debug.LogError("Am probably a gate changer, at " + agent.transform.position + " failed MM.MoveTo "+ target + "……保持登机于此");
                }
            }
        }

        // Movement is halted whether or not the gate walk ran, so the wander starts from a
        // standstill.
        agent.mm.StopImmediate();

        WanderTask t = new WanderTask(agent);
        t.maxDistance = 5f;
        t.indoorsOnly = true;
        yield return Async(t.WanderArea());

        MoveNext();
    }

    
}
