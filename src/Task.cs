/*
 * Base for agent jobs that are queued by type and priority and tracked through reservation, start,
 * done and failed flags. Json.NET serializes tasks as references, so a task shared by several
 * objects loads back as one instance. After loading, each unfinished task runs a hook that either
 * finishes it, restarts it, or returns it to the queue. Fail runs the shutdown actions and then
 * OnDone, and finally overwrites the agent's state with onFailState.
 */
using Agent;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using UnityEngine;

[JsonObject(IsReference = true)]
public abstract class Task : _TaskSkeleton
{
    public double priority;
    public QueueType type;
    public BaseAgent.State onFailState = BaseAgent.State.Idle;
    public BaseAgent.State onDoneState = BaseAgent.State.Idle;
    [NonSerialized]
    protected List<Action> shutdown = new List<Action>();

    public enum QueueType
    {
        None, Workman, LuggageCar, FuelTruck, RetailWorker, Janitor, Staff
    }

    /// <summary>
    /// Work is deferred to GameSerializer.postConfigureHooks instead of running during
    /// deserialization. An expired task, or a started task with no agent, is closed with OnDone. A
    /// started task clears its actions and runs _Start again, and a task that has not started is
    /// re-enqueued.
    /// </summary>
    [OnDeserialized]
    internal void Deserialized(StreamingContext context)
    {
        if (!isDone)
        {
            GameSerializer.postConfigureHooks.Add(() =>
            {
                if (!isNotExpired() || (isStarted && agent == null))
                {
                    Debug.LogError("expired/invalid " + GetType() + ":  Marking as OnDone");
                    OnDone();
                    return;
                }

                // If, for some reason, the state is left over from a prior tasking, force a redo and hope there isn't a problem when the underlying issue is resolved...
                if (this is LuggageTask_Outdoors && isReserved && !isStarted && agent != null && agent.fsm.State == BaseAgent.State.Task)
                {
                    isStarted = true;
                }
                

                if (isStarted)
                {
                    actions = new List<Action>();
                    _Start();
                }
                else
                {
                    Game.current.tasks.Enqueue(type, this, priority);
                }
            });
        }
    }

    public virtual bool isNotExpired()
    {
        return true;
    }

    //AGENTS NEED TO DERIVE 
    public virtual bool ValidateAgent(BaseAgent agent)
    {
        return true;
    }

    /// <summary>
    /// Requires agent to be set. OnDone first switches the agent to onDoneState, then the overwrite
    /// here replaces it with onFailState, so the failure state wins.
    /// </summary>
    public override void Fail()
    {
        foreach (Action a in shutdown)
        {
            a.Invoke();
        }
        OnDone();
        agent.context.Clear();
        agent.fsm.ChangeState(onFailState, MonsterLove.StateMachine.StateTransition.Overwrite);
        isFailed = true;
    }

    /// <summary>
    /// With no agent, the task is only marked done.
    /// </summary>
    public override void OnDone()
    {
        if (agent != null)
        {
            agent.context.Clear();
            agent.Log("ChangeState:  (task.onDone) " + onDoneState);
            agent.fsm.ChangeState(onDoneState, MonsterLove.StateMachine.StateTransition.Overwrite);
        }
        isDone = true;
    }
}
