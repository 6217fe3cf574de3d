/*
 * Sends a passenger to a smart object, has it face the object and linger there, then lowers the
 * passenger's information need. The constructor stores the agent and the object, `_Start` queues a
 * single action that runs the `GetInfo` coroutine through `Async`, and `GetInfo` calls `MoveNext`
 * once the effect is applied.
 */
using UnityEngine;
using System.Collections.Generic;
using Newtonsoft.Json;

[System.Serializable]
[JsonObject(IsReference = true)]
public class GetInfoTask : PassengerTask {
    public SmartObject obj;

    [JsonConstructor]
    protected GetInfoTask() { }

    public GetInfoTask(Agent.Passenger _agent, SmartObject _obj) {
        agent = _agent;
        obj = _obj;
    }

    protected override void _Start() {
        actions.Add(() => Async(GetInfo()));
        // The action list holds only the `GetInfo` step, so invoking the entry at `curActionIndex`
        // starts the task at once.
        actions[curActionIndex]();
    }
    public System.Collections.IEnumerator GetInfo() {
        // Movement targets the object's first marker, but the loop below measures arrival against
        // the object's own transform position.
        agent.mm.MoveTo(obj.placeableObject.Markers()[0].worldPosition(), null);
        // A new threshold between 0 and 3.5 is drawn on every frame, so how close the passenger
        // gets before stopping varies from frame to frame.
        while (Vector2.Distance(agent.transform.position, obj.transform.position) > Random.Range(0f, 3.5f)) {
            yield return null;
        }
        agent.mm.StopImmediate();

        FaceAgentTowardsObject();

        yield return Util.WaitForGameMinutes(Random.Range(5f, 10f));

        // Passengers without an Information need skip the 0.3 reduction but still finish the task.
        if (agent.needs.Find<Needs.Information>() != null) {
            agent.needs.Find<Needs.Information>().score += -0.3f;
        }


        MoveNext();
    }

    private void FaceAgentTowardsObject() {
        agent.OnMovement(obj.transform.position - agent.transform.position);
    }
}
