/*
 * Starts an order: validating an agent claims a prep cart marker, then the agent walks there, lays
 * out an empty tray and queues one item task per food in the order.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Agent;
using Newtonsoft.Json;

[JsonObject(IsReference = true)]
public class RetailPrepareOrderTask : Task {
	[JsonProperty]
	private FoodOrder order;
	
	[JsonConstructor]
	protected RetailPrepareOrderTask() {}
	
	public RetailPrepareOrderTask(FoodOrder _order){
		order = _order;
	}

	protected override void _Start(){
		// add simple tasks to be completed
		actions.Add(() => agent.StartCoroutine(FindPrepCart()));
		actions.Add(() => agent.StartCoroutine(BeginOrderPrep()));
		actions.Add(() => agent.StartCoroutine(QueueEachFoodTask()));
		// start the chain
		actions[curActionIndex]();
	}
	
	/// <summary>
	/// Validating has a side effect: the first "Prep Cart" with a marker free for this agent is
	/// stored on the order, which the later steps rely on. Returns false if no cart has one.
	/// </summary>
	public override bool ValidateAgent(Agent.BaseAgent agent){
		// find prep cart
		foreach(GameObject g in order.kitchen.AllGameObjects()){
			if(g.name == "Prep Cart"){
				PlaceableObject prepCart = g.GetComponent<PlaceableObject>();
				if(prepCart.GetMarker(agent, out order.Prep_marker)){
					order.PrepCart = prepCart;
					return true;
				}
			}
		}
		return false;
	}
	
	private IEnumerator FindPrepCart(){
		yield return agent.mm.SmartWalk(order.Prep_marker.GetMarker().worldPosition());
		agent.OnMovement(order.Prep_marker.GetMarker().direction);
		this.MoveNext();
	}
	
	private IEnumerator BeginOrderPrep(){
		order.tray = ObjectPool.current.Fetch("NonPlaceable/FoodTray", true).GetComponent<Prefab>();
		order.tray.transform.position = order.PrepCart.GetMarker("tray").worldPosition();
		// One above the cart, so the tray draws over it.
		order.tray.GetComponent<SpriteRenderer>().sortingOrder = order.PrepCart.GetComponent<SpriteRenderer>().sortingOrder + 1;
		this.MoveNext();
		yield break;
	}
	
	// queue event to fetch item in the order from the source target
	private IEnumerator QueueEachFoodTask(){
		// Duplicate foods get separate tasks. If no food needs cooking, each task is bound to this
		// agent; otherwise any retail worker may take it.
		for(int i = 0; i < order.food.Count; i++){
			Game.current.tasks.Enqueue(QueueType.RetailWorker,
			                           new RetailPrepareItemTask(order, order.food[i], order.RequiresAnyCooking ? null : agent as RetailWorker),
			                           TaskManager.DEFAULT_PRIORITY);
		}
		this.MoveNext();
		yield return null;
	}
}
