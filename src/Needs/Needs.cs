/*
 * Runs a passenger's ordered task queue and defines the passenger needs built on Need.
 * PassengerTaskRunner treats the head of its list as the current task. Update starts that task
 * once and drops it when done, while the Abort coroutine winds down started tasks frame by frame
 * until the list is empty. Each need sets its starting score and tick in its constructor. Boredom,
 * Environment and Frustration also move their score from agent state or callbacks and raise their
 * activation threshold to 1.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;


/// <summary>
/// IsReference makes Json.NET write shared objects once and refer back to them, so the agent and
/// tasks keep their identity across save and load.
/// </summary>
[Newtonsoft.Json.JsonObjectAttribute(IsReference = true)]
public class PassengerTaskRunner {

    [JsonProperty]
    Agent.Passenger agent;
    [JsonProperty]
    public List<PassengerTask> tasks = new List<PassengerTask>();

    public PassengerTaskRunner(Agent.Passenger agent) {
        this.agent = agent;
    }

    /// <summary>
    /// Used only by deserialization; agent and tasks are restored from their JsonProperty fields.
    /// </summary>
    [JsonConstructor]
    private PassengerTaskRunner() {  }

    [JsonIgnore]
    public string FirstTaskName {
        get {
            if (tasks.Count > 0) {
                return tasks[0].ToString();
            }
            return "N/A";
        }
    }

    /// <summary>
    /// Checks run in order, so a started task is shown cyan whatever its done or failed flags say;
    /// the text carries rich-text color tags.
    /// </summary>
    public string Inspect(string indent = " -") {
        string str = string.Empty;
        foreach (PassengerTask task in tasks) {
            if (task.isStarted) {
                str += indent + "<color=cyan>" + task.ToString() + "</color>\n";
            } else if (task.isDone) {
                str += indent + "<color=green>" + task.ToString() + "</color>\n";
            } else if (task.isFailed) {
                str += indent + "<color=red>" + task.ToString() + "</color>\n";
            } else {
                str += indent + task.ToString() + "\n";
            }
        }
        return str;
    }
    

    public void Insert(PassengerTask task, int index = 0) {
        tasks.Insert(index, task);
    }
    public void Add(PassengerTask task) {
        tasks.Add(task);
    }

    /// <summary>
    /// Returns true while any task is queued. A finished head is removed on one call, and the next
    /// task is started only on the following call. isReserved keeps Start from running twice for
    /// the same task.
    /// </summary>
    public bool Update() {
        if (tasks.Count > 0) {
            if (tasks[0].isDone) {
                tasks.RemoveAt(0);
            } else {
                if (!tasks[0].isReserved) {
                    agent.Log("Start " + tasks[0]);
                    tasks[0].isReserved = true;
                    tasks[0].agent = agent;
                    tasks[0].OnReserve();
                    tasks[0].Start();
                }
            }
            return true;
        }
        return false;
    }

    public void ClearInactiveTasks() {
        // Iterates backwards so that removing an entry does not shift the ones still to be
        // visited; started tasks are kept.
        for (int i = tasks.Count - 1; i >= 0; i--) {
            PassengerTask task = tasks[i];
            if (task != null && !task.isStarted) {
                tasks.Remove(task);
            }
        }
    }

    public IEnumerator Abort() {
        // Repeats passes until the list is empty, waiting a frame between passes. Yielding the
        // nested DestructTask enumerator makes a Unity coroutine wait for it to finish.
        do {
            for (int i = tasks.Count - 1; i >= 0; i--) {
                PassengerTask task = tasks[i];
                if (task != null) {
                    if (task.isStarted) {
                        yield return DestructTask(task);
                    } else {
                        tasks.Remove(task);
                    }
                }
            }
            yield return null;
        } while (tasks.Count > 0);

        yield break;
    }

    /// <summary>
    /// Waits a frame, stops the task's coroutines, waits another frame, runs the task's own Abort
    /// to completion and only then removes the task from the list.
    /// </summary>
    public IEnumerator DestructTask(PassengerTask task) {
        agent.Log("DestructTask 0");
        yield return null;
        agent.Log("DestructTask 1");
        task.StopCoroutines();
        agent.Log("DestructTask 2");
        yield return null;
        agent.Log("DestructTask 3");
        yield return task.Abort();
        agent.Log("DestructTask 4");
        tasks.Remove(task);
    }

    /// <summary>
    /// Immediate teardown: stops every task's coroutines but, unlike the Abort coroutine, never
    /// runs a task's Abort.
    /// </summary>
    public void Reset() {
        tasks.ForEach((e) => { e.StopCoroutines(); });
        tasks.Clear();
    }


    [System.Runtime.Serialization.OnDeserialized]
    void Deserialized(System.Runtime.Serialization.StreamingContext context) {
        
    }
}


namespace Needs
{
    [System.Serializable]
    public class Bladder : Need {
        [JsonConstructor]
        private Bladder() { }
        public Bladder(Agent.Passenger agent) : base(agent) {
            this.tick = 0.002f;
            // Arriving passengers may start with a fuller bladder, up to 0.7 against 0.35 for
            // everyone else.
            if (agent.isArrival) {
                score = Random.Range(0, 0.7f);
            } else {
                score = Random.Range(0, 0.35f);
            }
        }
    }

    [System.Serializable]
    public class Boredom : Need {
        [JsonConstructor]
        private Boredom() { }
        public Boredom(Agent.Passenger agent) : base(agent) {
            // With a zero tick and the need disabled, the score moves only through OnDoingNothing
            // and OnDoingSomething.
            this.tick = 0;
            this.enabled = false;
        }

        [JsonIgnore]
        public override float activationThreshold {
            get {
                return 1f;
            }
        }

        public void OnDoingNothing() {
            // Adds between 0.01 and 0.05 per call, capped at 1.
            score = Mathf.Clamp01(score + Random.Range(0.01f, 0.05f));
        }

        public void OnDoingSomething() {
            // Halves the score, e.g. 0.8 becomes 0.4.
            score = score * 0.5f;
        }
    }

    [System.Serializable]
    public class Cleanliness : Need {
        [JsonConstructor]
        private Cleanliness() { }
        public Cleanliness(Agent.Passenger agent) : base(agent) {
            this.score = Random.Range(0, 0.2f);
            this.tick = 0.0001f;
        }
    }

    [System.Serializable]
    public class Environment : Need {
        [JsonConstructor]
        private Environment() { }
        public Environment(Agent.Passenger agent) : base(agent) {
            this.tick = Random.Range(0.0002f, 0.0003f);
            this.score = Random.Range(0.25f, 0.75f);
        }

        [JsonIgnore]
        public override float activationThreshold {
            get {
                return 1f;
            }
        }

        float effect;
        public override void Update() {
            base.Update();
            // Only positions inside the map index the environmentEffect grid, which is read at the
            // truncated cell.
            if (agent.mm.Position().IsValidMapPosition()) {
                effect = Game.current.Map().environmentEffect[(int)agent.mm.Position().x, (int)agent.mm.Position().y];
                // Clamp01 bounds the drop per update to between 0 and 1, so a negative effect
                // never raises the score. Effect 150 with GameTimer.tick 1 lowers it by 0.5;
                // effect 600 lowers it by 1.
                score -= Mathf.Clamp01(effect / 300f * GameTimer.tick);
            }
        }
    }

    [System.Serializable]
    public class Frustration : Need {
        [JsonConstructor]
        private Frustration() { }
        public Frustration(Agent.Passenger agent) : base(agent) {
            // Negative, the opposite sign to the ticks of the other needs.
            this.tick = -0.000005f;
        }

        [JsonIgnore]
        public override float activationThreshold {
            get {
                return 1f;
            }
        }

        public override void Update() {
            base.Update();
            // Increases stack within one update: waiting in line adds 0.015 per GameTimer.tick,
            // and the head task adds 0.005 more for GetPickedUpTask or 0.015 for GetBagsTask. The
            // score is capped at 1 after each step.
            if (agent.isWaitingInLine) {
                score = Mathf.Clamp01(score + 0.015f * GameTimer.tick);
            }
            // GetType equality matches only these exact types, not subclasses of them.
            if (agent.tr != null && agent.tr.tasks != null && agent.tr.tasks.Count > 0 && agent.tr.tasks[0].GetType() == typeof(GetPickedUpTask)) {
                score = Mathf.Clamp01(score + 0.005f * GameTimer.tick);
            }
            if (agent.tr != null && agent.tr.tasks != null && agent.tr.tasks.Count > 0 && agent.tr.tasks[0].GetType() == typeof(GetBagsTask)) {
                score = Mathf.Clamp01(score + 0.015f * GameTimer.tick);
            }
        }
    }
}
