/*
 * Base for passenger tasks that run a list of actions one after another. Coroutines started
 * through Async on the agent are recorded, so advancing, failing or finishing stops them. After
 * JSON loading, a started and unfinished task queues a hook that rebuilds its actions and restarts
 * if the agent still lists it.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using UnityEngine;
using Newtonsoft.Json;
using System.Runtime.Serialization;
using Agent;

[JsonObject (IsReference = true)]
public abstract class PassengerTask : _TaskSkeleton {
  [JsonProperty]
  public Agent.Passenger agent;

  [JsonIgnore]
  List<Coroutine> coroutines = new List<Coroutine> ();

  [OnDeserialized]
  internal void Deserialized (StreamingContext context) {
    if (!isDone && isStarted && agent != null)
      GameSerializer.postConfigureHooks.Add (() => {
        if (agent.tr.tasks.Contains (this)) {
          actions = new List<Action> ();
          _Start ();
        }
      });
  }

  protected Coroutine Async (IEnumerator what) {
    Coroutine c = agent.StartCoroutine (what);
    coroutines.Add (c);
    return c;
  }
  public void StopCoroutines () {
    foreach (Coroutine c in coroutines)
      if (c != null)
        agent.StopCoroutine (c);
    coroutines.Clear ();
  }
  public override void MoveNext () {
    StopCoroutines ();
    // Runs the next action, or marks the task done after the last one.
    if (curActionIndex + 1 < actions.Count)
      actions [++curActionIndex] ();
    else
      OnDone ();
  }
  public override void Fail () {
    StopCoroutines ();
    OnDone ();
    isFailed = true;
  }
  public override void OnDone () {
    StopCoroutines ();
    isDone = true;
  }
  public virtual IEnumerator Abort () {
    Debug.Log ("中止（默认操作未进行）：" + ToString ());
    yield break;
  }


  /// <summary>
  /// Builds an action that detaches the agent from the smart object and then advances the task.
  /// </summary>
  protected Action Unsubscribe (SmartObject obj_to_notify) {
    return () => {
      obj_to_notify.Unsubscribe (agent);
      MoveNext ();
    };
  }
}
