using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Agent;
using Newtonsoft.Json;

[JsonObject(IsReference=true)]
public class RetailTakeOrderTask : Task {
	[JsonProperty]
	private Passenger customer;

	[JsonProperty]
	private RetailCashRegister register;

	[JsonConstructor]
	protected RetailTakeOrderTask() {}
	
	public RetailTakeOrderTask(Passenger _customer, RetailCashRegister _register){
		customer = _customer;
		register = _register;
	}

	protected override void _Start(){
		// add simple tasks to be completed
		actions.Add(() => agent.StartCoroutine(TakeTheOrder()));
		// start the chain
		actions[curActionIndex]();
	}

	private IEnumerator TakeTheOrder(){
		MarkerContainer marker;
		if(register.GetComponent<PlaceableObject>().GetMarker(agent, out marker)){
			agent.mm.MoveTo(marker.marker.worldPosition(),
			                () => {
					agent.OnMovement(marker.marker.direction);
					// The register marker is released when the worker arrives, so it is held only
					// while walking there.
					marker.marker.Release();
				});
		}else{
			// With no free marker, the worker walks to the register's own position instead.
			agent.mm.MoveTo(Game.current.WorldToGameCoords(register.transform.position));
		}
		while(!agent.mm.isOnLocation) yield return null;

		// wait a few seconds to "take" the order
		yield return Util.WaitForGameMinutes(1.5f);

		// generate order for customer at kitchen
		if (register.isReadyAgent(customer)) {
			FoodOrder order = FoodManager.instance.GenerateOrder (register.Kitchen, register, customer);
			if(order == null){
				Debug.Log("new order null");
				Fail();
				yield break;
			}
			customer.tr.Add (new OrderFoodTask(customer, order));
			register.HandleEvent(customer, "Ready_Exit");
		
			Game.current.tasks.Enqueue(QueueType.RetailWorker, new RetailPrepareOrderTask(order), TaskManager.DEFAULT_PRIORITY);
		}

		// this task is complete
		this.MoveNext();
	}

	// fail should only possibly happen when the order taking flow continues after the initial _Start();
	public override void Fail(){
		base.Fail();
		// Sends the customer on with "Ready_Exit" so they do not stay at the register after a
		// failed order.
		register.HandleEvent(customer, "Ready_Exit");
	}
}
