/*
 * Holds the queues of one smart object, choosing which queue a passenger joins and which passenger
 * is served next. A game-wide map from queue to managers lets one queue be shared by several
 * objects; AddManager and RemoveManager maintain it, and a queue is flushed when its last manager
 * leaves. A geometry-less default queue of type Any exists while no other queue is present:
 * AddQueue drops it once a second queue is added, and RemoveQueue recreates it when the list
 * empties. CacheTypes rebuilds the by-type index and isGeometry after every change, and
 * OnDeserialization rebuilds the state that is not serialized.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class SmartQueueManager {
    public List<SmartQueue> queues = new List<SmartQueue>();
    public SmartObject parent;
    public Mode mode;

    /// <summary>
    /// Enqueue hooks run just before a passenger is added to a queue without geometry; dequeue
    /// hooks are passed to Dequeue.
    /// </summary>
    [NonSerialized]
    public List<Action> onEnqueueHooks = new List<Action>();
    [NonSerialized]
    public List<Action> onDequeueHooks = new List<Action>();

    public enum Mode {FIFO, Priority}

    [NonSerialized]
    private SmartQueue defaultQueue;
    [NonSerialized]
    private Dictionary<SmartQueue.Type, List<SmartQueue>> queuesByType;

    /// <summary>
    /// True when any queue has geometry; the owning object then skips its enter lock and lowers
    /// WaitScale.
    /// </summary>
    [NonSerialized]
    public bool isGeometry;

    /// <summary>
    /// Starts with the default Any queue so the object can accept passengers before any queue is
    /// drawn.
    /// </summary>
    public SmartQueueManager(SmartObject o, Mode mode = Mode.FIFO) {
        this.parent = o;
        this.mode = Mode.Priority;
        defaultQueue = AddQueue(new SmartQueue(SmartQueue.Type.Any));
    }

    public static Dictionary<SmartQueue, List<SmartQueueManager>> managers {get {return Game.current.SmartQueueManagers;} }

    /// <summary>
    /// Recreates the hook lists, treats a lone geometry-less Any queue as the default, and
    /// re-registers this manager for every queue.
    /// </summary>
    [System.Runtime.Serialization.OnDeserializedAttribute]
    internal void OnDeserialization(System.Runtime.Serialization.StreamingContext context) {
        onEnqueueHooks = new List<Action>();
        onDequeueHooks = new List<Action>();
        if(queues.Count == 1 && queues[0].geometry == null && queues[0].type == SmartQueue.Type.Any)
            defaultQueue = queues[0];
        CacheTypes();

        foreach(var q in queues)
            AddManager(q);
    }

    public void SetMode(Mode mode) {
        this.mode = mode;
    }

    /// <summary>
    /// Number of managers sharing the queue, or 0 when it is not registered.
    /// </summary>
    public static int GetCount(SmartQueue queue) {
        if(managers.ContainsKey(queue))
            return managers[queue].Count;
        return 0;
    }

    public static List<SmartQueueManager> All(SmartQueue queue) {
        if(managers.ContainsKey(queue))
            return managers[queue];
        return new List<SmartQueueManager>();
    }

    /// <summary>
    /// Registers this manager once per queue and redraws the queue's geometry, if any.
    /// </summary>
    private void AddManager(SmartQueue queue) {
        if(!managers.ContainsKey(queue))
            managers[queue] = new List<SmartQueueManager>();
        if(!managers[queue].Contains(this))
            managers[queue].Add(this);

        if(queue.geometry != null)
            queue.geometry.Redraw();
    }

    /// <summary>
    /// When the last manager leaves, the queue is dropped from the map and flushed for the parent
    /// object.
    /// </summary>
    private void RemoveManager(SmartQueue queue) {
        if(managers.ContainsKey(queue))
            managers[queue].Remove(this);
        if(managers[queue].Count == 0) {
            managers.Remove(queue);
            queue.Flush(parent);
        }

        if(queue.geometry != null)
            queue.geometry.Redraw();
    }

    public string Inspect(bool verbose=false){
        string str = string.Empty;
        int idx = 0;
        foreach(SmartQueue q in queues) {
            str+=idx+": "+q.Inspect(verbose)+"\n";
            idx++;
        }
        return str;
    }

    /// <summary>
    /// In Priority mode, a non-empty FirstClass queue is served first; otherwise the queue whose
    /// front started earliest is chosen across all queues.
    /// </summary>
    public Agent.Passenger GetNext() {
        if(Count() == 0)
            return null;

        if(mode == Mode.Priority) {
            SmartQueue smartQueue = FindFirstIn(GetQueues(SmartQueue.Type.FirstClass));
            if(smartQueue != null && smartQueue.Count() > 0)
                return smartQueue.Dequeue(onDequeueHooks);
        }

        SmartQueue regularQueue;
        if((regularQueue = FindFirstIn(queues)) != null)
            return regularQueue.Dequeue(onDequeueHooks);

        return null;
    }

    public int Count() {
        int count = 0;
        foreach(var queue in queues)
            count+=queue.Count();
        return count;
    }

    public SmartQueue FindFirstIn(List<SmartQueue> queues) {
        return FindBestQueue(queues, "FIFO");
    }

    public SmartQueue FindShortestQueue(List<SmartQueue> queues) {
        return FindBestQueue(queues);
    }

    /// <summary>
    /// The lowest value wins. Because the comparison is &lt;=, ties go to the later queue and even
    /// an infinite value is accepted, so the result is null only for an empty list.
    /// </summary>
    public SmartQueue FindBestQueue(List<SmartQueue> queues, string dimension="shortest") {
        SmartQueue best = null;
        float value = float.PositiveInfinity;
        foreach(SmartQueue q in queues) {
            float qvalue = float.PositiveInfinity;
            if(dimension == "FIFO")
                qvalue = q.PeekStartTime();
            else
                qvalue = q.Count();
            if (qvalue <= value) {
                value = qvalue;
                best = q;
            }
        }
        return best;
    }

    /// <summary>
    /// True if any queue's type is among the types the agent accepts.
    /// </summary>
    public bool CanAcceptAgent(Agent.Passenger agent) {
        foreach(SmartQueue q in queues) {
            if(agent.AcceptableQueueTypes().Contains(q.type))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Tries the agent's acceptable types in order; the first type with any queue wins, and the
    /// shortest queue within that type is returned, not the shortest overall.
    /// </summary>
    public SmartQueue FindShortestQueueForAgent(Agent.Passenger agent) {
        SmartQueue smartQueue;
        foreach(var queueType in agent.AcceptableQueueTypes())
            if((smartQueue = FindShortestQueue(GetQueues(queueType))) != null)
                return smartQueue;
        return null;
    }

    public List<SmartQueue> GetQueues( SmartQueue.Type type) {
        if(queuesByType.ContainsKey(type))
            return queuesByType[type];
        return new List<SmartQueue>();
    }

    /// <summary>
    /// When the default queue exists and this is the second queue, the default is removed and
    /// unregistered, which flushes it if no other manager holds it.
    /// </summary>
    public SmartQueue AddQueue(SmartQueue queue) {
        queues.Add(queue);
        AddManager(queue);

        if(defaultQueue != null && queues.Count > 1) {
            queues.Remove(defaultQueue);
            RemoveManager(defaultQueue);
            defaultQueue = null;
        }

        // this caches the types so that you can quickly skip
        CacheTypes();

        return queue;
    }

    /// <summary>
    /// Returns false for a queue this manager does not hold; removing the last queue brings back a
    /// fresh default queue.
    /// </summary>
    public bool RemoveQueue(SmartQueue queue) {
        if(queues.Contains(queue)) {
            queues.Remove(queue);
            RemoveManager(queue);

            if(queues.Count == 0) {
                defaultQueue = new SmartQueue(SmartQueue.Type.Any);
                AddManager(defaultQueue);
                queues.Add(defaultQueue);
            }

            // this caches the types so that you can quickly skip
            CacheTypes();

            return true;
        }
        return false;
    }

    /// <summary>
    /// A queue with geometry gets a spot that is not enqueued and the hooks are not run; only
    /// geometry-less queues are enqueued here.
    /// </summary>
    public bool AddElement(Agent.Passenger agent, out SmartQueue.Spot spot) {
        spot = null;

        SmartQueue smartQueue;
        if ((smartQueue = FindShortestQueueForAgent(agent)) != null) {
            if(smartQueue.geometry == null) {
                onEnqueueHooks.ForEach(e => e.Invoke());
                spot = smartQueue.Enqueue(agent);
            }
            else {
                spot = new SmartQueue.Spot(agent, smartQueue);
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// The default reference survives only if the queue is still in the list and has no geometry.
    /// </summary>
    private void CacheTypes() {
        SmartQueue keptDefault = queues.Contains(defaultQueue) ? defaultQueue : null;
        defaultQueue = null;
        queuesByType = new Dictionary<SmartQueue.Type, List<SmartQueue>>();

        isGeometry = false;

        foreach(var q in queues) {
            if(q.geometry != null)
                isGeometry = true;

            // The automatic queue without geometry stays the default queue.
            if(q.geometry == null && q == keptDefault)
                defaultQueue = q;

            if(!queuesByType.ContainsKey(q.type))
                queuesByType[q.type] = new List<SmartQueue> ();

            queuesByType[q.type].Add(q);
        }
    }
}
