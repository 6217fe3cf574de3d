/*
 * Base for agent tasks, made of an ordered list of actions. Subclasses fill actions and begin work
 * in _Start; MoveNext steps through the list and calls OnDone after the last action. Flags record
 * reservation, start, failure and completion.
 */
using System;
using Newtonsoft.Json;
using System.Collections.Generic;
using UnityEngine;
[JsonObject(IsReference = true)]
public abstract class _TaskSkeleton
{
	public Agent.BaseAgent agent;
	[JsonIgnore]
	public bool isPending { get { return !(isDone || isFailed); } }

	[JsonIgnore]
	protected List<Action> actions = new List<Action>();
	public int curActionIndex;
	public bool isReserved;
	public bool isStarted;
	public bool isFailed;
	public bool isDone;
	
	protected _TaskSkeleton() { }
	
	// public methods ----------------
	public virtual void MoveNext()
	{
		// Runs the action after the current one, not index 0. For example, with three actions at
		// index 2, MoveNext calls OnDone.
		if (curActionIndex + 1 < actions.Count)
			actions[++curActionIndex]();
		else
			OnDone();
	}
	public virtual void Start()
	{
		if (!isStarted)
		{
			// isStarted is set before _Start runs, so a task that throws is not started again; it
			// is ended with Fail.
			try
			{
				isStarted = true;
				_Start();
			}
			catch (Exception e)
			{
				Debug.LogError("Failed starting task: " + ToString() + "\n" + e);
				Fail();
			}
		}
	}
	
	// natural methods --------------
	public virtual void OnReserve() {}
	public virtual void Fail() {}
	public virtual void OnDone() {}
	
	protected abstract void _Start();

	// ToString ---------------------
	public virtual string ToString()
	{
		// Shows the last index, so three actions at index 1 read "[index: 1 of 2]".
		return GetType().ToString().Replace("Task", string.Empty) + " [index: " + curActionIndex + " of " + (actions.Count - 1) + "]";
	}
}
