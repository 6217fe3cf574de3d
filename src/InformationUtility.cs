/*
 * Sets the Information need effect to -0.1 on top of the base effects, and gives each passenger a
 * GetInfoTask bound to this object.
 */
using System;
using System.Collections.Generic;
using Agent;
using UnityEngine;

public class InformationUtility : SmartObject
{
	public InformationUtility() { 
	
	}


	public override Dictionary<Type, float> Effects(BaseAgent agent)
	{
		base.Effects(agent);
		effects[typeof(Needs.Information)] = -0.1f;
		return effects;
	}
	public override PassengerTask GetTask(Passenger agent)
	{
		var wander_task = new GetInfoTask(agent, this);
		return wander_task;
	}	
}
