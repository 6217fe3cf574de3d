/*
 * Keeps a first-in, first-out line of passenger agents, each wrapped in a Spot that records its
 * linked-list node, its index in the line and whether it has left. Enqueue appends a spot and
 * starts timing the agent's wait. Dequeue runs the manager's hooks and then the queue's own, and
 * the front spot leaves. Leaving renumbers every spot behind it and notifies the next agent.
 * Hooks, the timer and spot nodes are not serialized and are rebuilt after loading; spot nodes are
 * only rebuilt once the game's post-configure hooks run.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;

[System.Serializable]
[JsonObject(IsReference = true)]
public class SmartQueue {
	public Type type = Type.Any;
	[System.NonSerialized]
	private AverageWaitTime timer;
	private SmartQueueGeometry _geometry;
	[System.NonSerialized]
	private List<SmartQueueManager> _managers;

	// prevent agents from trying to join a queue which is scheduled for destruction
	public bool isBeingDestroyed = false;

	[JsonConstructor]
	private SmartQueue() {

	}

	public SmartQueue(Type type = Type.Any) {
		this.type = type;
		this.timer = new AverageWaitTime (3600f);
	}

	public LinkedList<Spot> spots = new LinkedList<Spot>();
	[System.NonSerialized]
	public List<Action> onEnqueueHooks = new List<Action>();
	[System.NonSerialized]
	public List<Action> onDequeueHooks = new List<Action>();

	public SmartQueueGeometry geometry {
		get {
			return _geometry;
		}
		set {
			_geometry = value;
		}
	}

	// Rehydrate dropped fields
	[OnDeserialized]
	internal void OnDeserialization(StreamingContext context)
	{
		// Non-serialized fields are null after loading, so the hooks and timer are recreated here;
		// wait timings from before the save start over empty.
		onEnqueueHooks = new List<Action>();
		onDequeueHooks = new List<Action>();
		timer = new AverageWaitTime (3600f);
	}

	public string Inspect(bool verbose = false) {
		string output = "[SmartQueue" + (_geometry == null ? string.Empty : "<b>+GEO</b>") + " - " + type.ToString() + "]\n" +
			(verbose ? "\tManagers: " + SmartQueueManager.GetCount(this) + "\n" : string.Empty) +
			"\tSize: " + spots.Count + "\n" +
		    "\tAvgWait: " + AverageWaitTime().ToString("0.0") + "s";
		return output;
	}

	public void SetType(Type type) {
		this.type = type;
		if (_geometry != null) {
			_geometry.Redraw ();
		}
	}

	public bool Contains(Agent.Passenger agent) {
		if (spots.Count == 0) {
			return false;
		}
		LinkedListNode<Spot> node = spots.First;
		while (node != null) {
			if (node.Value.agent == agent) {
				return true;
			}
			node = node.Next;
		}
		return false;
	}

	public LinkedListNode<Spot> GetNodeFromSpot(Spot spot) {
		if (spots.Count > 0) {
			LinkedListNode<Spot> node = spots.First;
			while (node != null) {
				if (node.Value == spot) {
					return node;
				}
				node = node.Next;
			}
		}
		return null;
	}

	public void Flush(SmartObject parent) {		
		// the Kicked event will cause an OnLeave action to be triggered for the agent.
		// we don't wnat that to trigger SmartQueue.Dequeue
		this.isBeingDestroyed = true;
		// The flag is set before any kick so each kicked agent's leave handling can see the queue
		// is going away. Spots are removed directly, so LeaveQueue and the timer are not involved.
		while (spots.Count > 0) {
			Spot spot = spots.First.Value;
			spot.agent.HandleEvent(parent, "Kicked", null);
			spots.Remove(spot);
		}
	}
	
	public Spot Enqueue(Agent.Passenger agent) {
		// Hooks fire before the new spot is added, so they see the count without it. With two
		// spots already queued, the new spot becomes the third and gets nodePosition 2.
		this.onEnqueueHooks.ForEach (e => e());
		Spot spot = new Spot(agent, this);
		spot.enqueuedAt = Time.realtimeSinceStartup;
		spots.AddLast(spot);
		timer.AddKey (agent);
		spot.node = spots.Last;
		spot.nodePosition = spots.Count - 1;
		return spot;
	}
	
	public Agent.Passenger Dequeue(List<Action> onDequeueHooksFromManager = null)   {
		// An empty queue returns null without running any hooks.
		if (spots.Count == 0) {
			return null;
		}
		Spot spot = spots.First.Value;
		if (onDequeueHooksFromManager != null) {
			onDequeueHooksFromManager.ForEach (e => e ());
		}
		this.onDequeueHooks.ForEach (e => e ());
		// Passing abandoned false makes the timer end the agent's key rather than remove it. The
		// agent is still returned after its spot has left spots.
		spot.LeaveQueue (abandoned: false);
		return spot.agent;
	}
	
	public int Count() {
		return spots.Count;
	}
	
	public float AverageWaitTime(Agent.Passenger excludedAgent = null) {
		return timer.ComputeByTime (excludedAgent);
	}
	
	public float PeekStartTime() {
		if (spots.Count == 0) {
			// Infinity compares greater than any finite start time.
			return Mathf.Infinity;
		}
		return timer.GetStartTime(spots.First.Value.agent);
	}
	
	[System.Serializable]
	[JsonObject(IsReference = true)]
	public class Spot {
		public Agent.Passenger agent;
		public SmartQueue queue;
		[NonSerialized]
		public LinkedListNode<Spot> node;
		public int nodePosition = -1;
		public bool hasLeftQueue = false;
		[NonSerialized]
		public float enqueuedAt;

		[JsonConstructor]
		private Spot() {

		}
		
		public Spot(Agent.Passenger agent, SmartQueue queue) {
			this.agent = agent;
			this.queue = queue;
		}
		
		public override string ToString () {
			return "node=" + (node == null ? "<color=red>null</color>" : "<b>yes</b>") + " i=" + nodePosition;
		}
		
		// Rehydrate dropped fields
		[OnDeserialized]
		internal void OnDeserialization(StreamingContext context)
		{
			// the post config hooks only exist in the context of loading a saved game state
			GameSerializer.postConfigureHooks.Add (delegate() {
				// node is not serialized, so after loading it is found again by searching
				// queue.spots. Deferring this to the post-configure hooks moves the lookup out of
				// deserialization itself.
				if (queue != null) {
					node = queue.GetNodeFromSpot (this);
				}
			});
		}

		public Spot LeaveQueue(bool abandoned = false) {
			// hasLeftQueue makes any later call a no-op, so the timer is touched once per spot.
			if (!hasLeftQueue) {
				agent.Log ("Leaving queue...");
				if (abandoned) {
					queue.timer.RemoveKey(agent);
				} else {
					queue.timer.EndKey(agent);
				}
				if (queue.spots.Contains(this)) {
					LinkedListNode<Spot> removed = node;
					// Walks every spot behind this one and decrements its position: leaving from
					// index 1 of 4 turns positions 2 and 3 into 1 and 2. The loop moves the node
					// field, so removed keeps the original node.
					while ((node = node.Next) != null) {
						node.Value.nodePosition --;
					}
					// notify the person behind - don't do the person in front because you don't want them to move forward (yet)
					if (removed != null && removed.Next != null) {
						removed.Next.Value.Notify(0);
					}
					queue.spots.Remove(this);
				}
				node = null;
				hasLeftQueue = true;
			}
			return this;
		}
		
		public float Wait() {
			// Measured in game time, not against the real-time value stored in enqueuedAt.
			return (float)GameTimer.instance.totalGameSeconds - queue.timer.GetStartTime(agent);
		}
		
		public void Notify(int positionInLine) {
			agent.HandleEvent(this, "LineHasMoved", positionInLine);
		}
		
		public void NotifyNext(int positionInLine) {
			if (node != null && node.Next != null) {
				node.Next.Value.Notify(positionInLine);
			}
		}
	}

	public enum Type {
		Any = 0,
		Coach = 1,
		FirstClass = 2,
	}
}
