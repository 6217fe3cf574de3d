/*
 * Keeps one priority queue of tasks per worker kind and hands them out to agents. Enqueue stamps a
 * task's priority and type and queues it; the Remove overloads find it again by reference.
 * ReserveJob maps the agent's runtime type to a queue, walks it in queue order, drops expired
 * tasks, skips tasks the agent fails ValidateAgent for, and takes out the chosen task, marking it
 * reserved for that agent.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using ca.belsanor.Collections;

[Serializable]
public class TaskManager
{
    /// <summary>
    /// Priority values for Enqueue callers; DEFAULT_PRIORITY is the parameter default.
    /// </summary>
    public const double URGENT_PRIORITY = 2000;
    public const double DEFAULT_PRIORITY = 1000;
    public const double LOW_PRIORITY = 500;

    public Dictionary<Task.QueueType, ConcurrentPriorityQueue<Task>> queues = new Dictionary<Task.QueueType, ConcurrentPriorityQueue<Task>>();

    public TaskManager()
    {
        Init();
    }

    /// <summary>
    /// Clears and recreates all six queues, dropping any pending tasks.
    /// </summary>
    public void Init()
    {
        queues.Clear();
        queues[Task.QueueType.Workman] = new ConcurrentPriorityQueue<Task>();
        queues[Task.QueueType.LuggageCar] = new ConcurrentPriorityQueue<Task>();
        queues[Task.QueueType.FuelTruck] = new ConcurrentPriorityQueue<Task>();
        queues[Task.QueueType.RetailWorker] = new ConcurrentPriorityQueue<Task>();
        queues[Task.QueueType.Janitor] = new ConcurrentPriorityQueue<Task>();
        queues[Task.QueueType.Staff] = new ConcurrentPriorityQueue<Task>();
    }

    /// <summary>
    /// Lists each queue's kind and count, then one tab-indented priority and task per line.
    /// </summary>
    public override string ToString()
    {
        string s = string.Empty;
        foreach (KeyValuePair<Task.QueueType, ConcurrentPriorityQueue<Task>> kv in queues)
        {
            s += kv.Key + " (" + kv.Value.Count + "):\n";
            foreach (PriorityValuePair<Task> pr in kv.Value)
            {
                s += "\t" + pr.Priority + " " + pr.Value + "\n";
            }
        }
        return s;
    }

    public Task Enqueue(Task.QueueType type, Task task, double priority = DEFAULT_PRIORITY)
    {
        // An unknown type is only logged; the task is returned without being queued or stamped.
        if (queues.ContainsKey(type))
        {
            task.priority = priority;
            task.type = type;
            queues[type].Enqueue(priority, task);
        }
        else
        {
            Debug.Log("Task.Enqueue queue type not found: " + type);
        }
        return task;
    }

    /// <summary>
    /// Searches every queue by reference; the break only leaves the inner loop, so the outer scan
    /// goes on, and only one matching entry is removed.
    /// </summary>
    public void Remove(Task task)
    {
        ConcurrentPriorityQueue<Task> queue = null;
        PriorityValuePair<Task> result = null;
        foreach (KeyValuePair<Task.QueueType, ConcurrentPriorityQueue<Task>> kv in queues)
        {
            foreach (PriorityValuePair<Task> p in kv.Value)
            {
                if (p.Value == task)
                {
                    queue = kv.Value;
                    result = p;
                    break;
                }
            }
        }
        if (queue != null)
        {
            queue.Remove(result);
        }
    }

    public void Remove(Task.QueueType type, Task task)
    {
        // Searches only the named queue; an unknown type or absent task does nothing.
        if (queues.ContainsKey(type))
        {
            PriorityValuePair<Task> result = null;
            foreach (PriorityValuePair<Task> p in queues[type])
            {
                if (p.Value == task)
                {
                    result = p;
                    break;
                }
            }
            if (result != null)
            {
                queues[type].Remove(result);
            }
        }
    }

    /// <summary>
    /// Attempt to acquire a job with priority.
    /// </summary>
    /// <param name="agent"></param>
    /// <param name="job"></param>
    /// <returns>true if job has been reserved</returns>
    public bool ReserveJob(Agent.BaseAgent agent, out Task job)
    {
        job = null;
        Task.QueueType type = Task.QueueType.None;
        // Compared by exact type, so a subclass of any listed agent maps to None and gets no job.
        var agentType = agent.GetType();
        if (agentType == typeof(Agent.Workman))
        {
            type = Task.QueueType.Workman;
        }
        else if (agentType == typeof(Agent.LuggageCar))
        {
            type = Task.QueueType.LuggageCar;
        }
        else if (agentType == typeof(Agent.Janitor))
        {
            type = Task.QueueType.Janitor;
        }
        else if (agentType == typeof(Agent.FuelTruck))
        {
            type = Task.QueueType.FuelTruck;
        }
        else if (agentType == typeof(Agent.RetailWorker))
        {
            type = Task.QueueType.RetailWorker;
        }
        else if (agentType == typeof(Agent.Staff))
        {
            type = Task.QueueType.Staff;
        }
        if (type == Task.QueueType.None)
        {
            return false;
        }
        if (queues.ContainsKey(type))
        {
            var myQueue = queues[type];
            if (myQueue.Count == 0)
            {
                return false;
            }

            // Construction tasks compete by distance: the first valid one sets the band, each
            // later one below bestPriority plus the band width replaces it if nearer, and the
            // first at or above the band ends the scan. Example: 1000.0 at 12 units, then 1000.3
            // at 5 units picks the latter; 1000.5 stops the loop.
            float nearestDistance = float.PositiveInfinity;
            double bestPriority = 0;
            const double priorityBandWidth = 0.4999999999;
            // Number of construction tasks within the priority band.
            int nPasses = 0;
            PriorityValuePair<Task> bestTask = null;
            // Collected and removed after the loop so the queue is not changed while being
            // enumerated; tasks past a break point are not checked.
            List<PriorityValuePair<Task>> expiredTasks = new List<PriorityValuePair<Task>>();
            foreach(PriorityValuePair<Task> pv in myQueue)
            {
                if (pv.Value.isNotExpired() == false)
                {
                    // Schedule this task to be removed.
                    expiredTasks.Add(pv);
                    continue;
                }
                if (!pv.Value.ValidateAgent(agent))
                {
                    continue;
                }

                if (pv.Value is ConstructionTask)
                {
                    if (bestPriority == 0)
                    {
                        bestPriority = pv.Priority;
                        nearestDistance = Vector2.Distance((pv.Value as ConstructionTask).position, agent.transform.position);
                        bestTask = pv;
                        nPasses = 1;
                    }
                    else
                    {
                        if (pv.Priority >= bestPriority + priorityBandWidth)
                        {
                            // Out of bound.
                            break;
                        }
                        nPasses++;
                        var td = Vector2.Distance((pv.Value as ConstructionTask).position, agent.transform.position);
                        if (td < nearestDistance)
                        {
                            nearestDistance = td;
                            bestTask = pv;
                        }
                    }
                }
                else
                {
                    // Any valid non-construction task is taken at once, replacing a construction
                    // candidate found earlier.
                    bestTask = pv;
                    break;
                }
            }

            // Dispose expired tasks.
            foreach (PriorityValuePair<Task> pv in expiredTasks)
            {
                Debug.Log("Removing expired " + pv.Value);
                myQueue.Remove(pv);
            }

            if (bestTask != null)
            {
                // The chosen task leaves the queue, so no other agent can reserve it.
                myQueue.Remove(bestTask);
                job = bestTask.Value;
                job.agent = agent;
                job.isReserved = true;
                job.OnReserve();
                return true;
            }
        }
        return false;
    }
}
