/*
 * Sits a passenger on a bench and keeps them there while their rest and frustration scores are
 * updated, then stands them up and sends "Ready_Exit" to the bench. _Start queues two actions and
 * runs the one at curActionIndex. The first runs UseBench asynchronously; UseBench sits the agent,
 * waits in GetSatisfied, leaves, and calls MoveNext. The second action sends "Ready_Exit" to the
 * bench and calls MoveNext. Abort sends the same event.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json;
using System;

[Serializable]
[JsonObject(IsReference = true)]
public class UseBenchTask: PassengerTask {
    [JsonProperty] SmartObject Bench;
    [JsonProperty] float total_sitting_time;
    /// <summary>
    /// True sits until a periodic needs check picks something else; false sits for a fixed minimum
    /// time.
    /// </summary>
    [JsonProperty] bool until_something_better;

    /// <summary>
    /// Not serialized, so after loading it is 0 and the first satisfied check runs at once.
    /// </summary>
    [JsonIgnore] int nextPeriodicEval;

    [JsonConstructor]
    protected UseBenchTask(){
    }

    public UseBenchTask(Agent.Passenger _agent, SmartObject _bench, bool _until_something_better = true){
        agent = _agent;
        Bench = _bench;
        until_something_better = _until_something_better;
    }

    protected override void _Start(){
        actions.Add(() => Async(UseBench()));
        actions.Add(() => {
            Bench.HandleEvent(agent, "Ready_Exit");
            MoveNext();
        });

        actions[curActionIndex]();
    }

    public static IEnumerator Sit(Agent.Passenger agent, SmartObject bench){
        // Legs bend for every facing except Back.
        if (bench.placeableObject.facing != PlaceableObject.Orientation.Back){
            agent.appearance.BendLegs(true);
        }
        yield return true;
    }

    public static IEnumerator Leave(Agent.Passenger agent, SmartObject bench){
        agent.appearance.BendLegs(false);

        yield return true;
    }

    IEnumerator UseBench(){
        yield return Sit(agent, Bench);

        yield return GetSatisfied();

        yield return Leave(agent, Bench);

        MoveNext();
    }

    IEnumerator GetSatisfied(){
        var rest = agent.needs.Find<Needs.Rest>();
        var frustration = agent.needs.Find<Needs.Frustration>();

        if (until_something_better){
            while (true){
                while (GameTimer.Speed == 0){
                    yield return null;
                }

                // Rest falls by 0.1 per tick unit and is clamped to [0,1]; for example, 0.5 with
                // tick 1 becomes 0.4.
                rest.score = Mathf.Clamp01(rest.score + -1f*GameTimer.tick*0.1f);
                frustration.score = Mathf.Clamp01(frustration.score + frustration.tick * GameTimer.tick);

                // Re-evaluates at most once every 30 game seconds, and only while rest is
                // satisfied.
                if (rest.satisfied && GameTimer.Second >= nextPeriodicEval){
                    nextPeriodicEval = GameTimer.Second + 30;
                    SmartObject newObj = agent.needs.FindBestObject();
                    // Stays seated when bored and there is no better object or the best one has
                    // this bench's name. Otherwise it flags the needs as evaluated and breaks out
                    // to leave.
                    if (newObj == null && agent.needs.desiredState == NeedsState.Bored){
                        agent.Log("just chill - bored");
                    } else if (newObj != null && agent.needs.desiredState == NeedsState.Bored && newObj.name == Bench.name){
                        agent.Log("just chill - same obj");
                    } else {
                        agent.Log("dont chill - do shit || " + agent.needs.desiredState+" || newObj: "+(newObj != null ? newObj.name : "null")
                                                            +" || curObj: "+Bench.name);
                        agent.needsEvaluated = true;
                        break;
                    }
                }

                yield return null;
            }
        } else {
            float total_time = 0f;
            // Leaves only once rest is satisfied and at least 300 seconds have built up. This loop
            // does not wait out a paused timer.
            while (!rest.satisfied || total_time < 300){
                rest.score = Mathf.Clamp01(rest.score + -1f*GameTimer.tick*0.1f);
                frustration.score = Mathf.Clamp01(frustration.score + frustration.tick * GameTimer.tick);

                total_time += GameTimer.secondsDelta;
                yield return null;
            }
        }

    }

    public override IEnumerator Abort(){
        // Only signals the bench; the agent's legs are not straightened here.
        Bench.HandleEvent(agent, "Ready_Exit");
        yield break;
    }
}
