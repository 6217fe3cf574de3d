/*
 * Prepares one food item of an order as a chain of worker coroutines: fetch it from a random
 * source, carry it to the prep cart's tray, then either take it to an appliance or finish it on
 * the tray. The FoodOrder is shared with sibling item tasks. Its canceled flag, prep marker and
 * tray tell each task whether the order is still workable.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Agent;
using Newtonsoft.Json;

[JsonObject(IsReference=true)]
public class RetailPrepareItemTask : Task {
	[JsonProperty]
	private FoodOrder order;
	
	[JsonProperty]
	private Food food;

	[JsonProperty]
	private RetailWorker specificAgent; // if ever needed to be done by a specific agent type

	[JsonProperty]
	private Prefab food_sprite;

	[JsonConstructor]
	protected RetailPrepareItemTask() {}
	
	public RetailPrepareItemTask(FoodOrder _order, Food _food, RetailWorker _specificAgent = null){
		order = _order;
		food = _food;
		specificAgent = _specificAgent;
	}
	
	/// <summary>
	/// Actions run by index, so this order is the step order; the third step is chosen once, from
	/// RequiresCooking.
	/// </summary>
	protected override void _Start(){
		// add simple tasks to be completed
		actions.Add(() => agent.StartCoroutine(GetFoodFromSource()));
		actions.Add(() => agent.StartCoroutine(ReturnToCart()));
		if(food.RequiresCooking){
			actions.Add(() => agent.StartCoroutine(CookItem()));
		}else{
			actions.Add(() => agent.StartCoroutine(PlaceFoodOnTray()));
		}
		actions[curActionIndex]();
	}

	private IEnumerator GetFoodFromSource(){
		// Sources are keyed by food name; with no source there is nothing to fetch, and failing
		// also cancels the shared order.
		if(!order.sources.ContainsKey(food.name)){
			this.Fail();
			yield break;
		}
		GameObject source = order.sources[food.name][Random.Range(0, order.sources[food.name].Count)];
		Vector3 target = source.GetComponent<PlaceableObject>().GetPossibleMarkers(this.agent)[0].worldPosition();
		// MoveTo returns false while no path exists; the worker shows a bubble and retries every
		// frame.
		while(!agent.mm.MoveTo(target)){
			agent.ShowThoughtBubble("unable");
			yield return null;
		}
		while(!agent.mm.isOnLocation) yield return null;
		source.GetComponent<RetailObject>().Take(food, 1);
		// The sprite is a serialized field created only once; uncooked art is used when the food
		// has it.
		if(food_sprite == null){
			food_sprite = CreateSprite(food.UncookedSprite == null ? food.sprite.name : food.UncookedSprite.name).GetComponent<Prefab>();
		}
		agent.GrabObject(food_sprite);
		food_sprite.transform.localPosition = food.spriteOffset + new Vector2(0, 0.2f);
		
		this.MoveNext();
	}
	
	private IEnumerator ReturnToCart(){
		agent.GrabObject(food_sprite);
		food_sprite.transform.localPosition = food.spriteOffset + new Vector2(0, 0.2f);

		// if order suddenly became not workable, toss out the sprite and cancel task
		if(order.Prep_marker == null || order.PrepCart == null){
			this.order.canceled = true;
			Fail();
			yield break;
		}
		
		while(!agent.mm.MoveTo(order.Prep_marker.GetMarker().worldPosition())){
			agent.ShowThoughtBubble("unable 86");
			yield return null;
		}
		
		while(!agent.mm.isOnLocation) yield return null;

		agent.OnMovement(order.Prep_marker.GetMarker().direction);
		agent.DropObject(food_sprite);
		// The offset comes from the order's first food, so every item lands at that same tray
		// offset.
		order.PutOnTray(food_sprite, order.food[0].spriteOffset);
		
		if(food.RequiresCooking){
			// autonomously chop up food "into pieces on the table"
			SpriteRenderer sr = order.PrepCart.GetComponent<SpriteRenderer>();
			AkSoundEngine.PostEvent("Prep_Table_Chop", order.PrepCart.gameObject);
			// The cart sprite swaps names while chopping and back afterwards, e.g. "CartEmpty_0"
			// becomes "Cart_0", then "CartEmpty_0" again.
			sr.sprite = SpriteManager.Get(sr.sprite.name.Replace("Empty", string.Empty));
			// This draws two above the tray, which itself sits one above the cart, so the worker
			// appears over both.
			yield return (agent as RetailWorker).DoWorkAnimationCoro(120, order.tray.GetComponent<SpriteRenderer>().sortingOrder + 2);
			sr.sprite = SpriteManager.Get(sr.sprite.name.Replace("_", "Empty_"));
		}
		this.MoveNext();
	}
	
	private IEnumerator CookItem(){
		List<GameObject> appliances = order.sources[food.CookedBy.name];
		GameObject appliance = appliances[Random.Range(0, appliances.Count)];
		AkSoundEngine.PostEvent("Prep_Table_Grab", order.PrepCart.gameObject);

		// prefab will be sent along with deliver task and activated there
		agent.GrabObject(food_sprite);

		while(!agent.mm.MoveTo(appliance.GetComponent<PlaceableObject>().GetPossibleMarkers(this.agent)[0].worldPosition())){
			agent.ShowThoughtBubble("unable 120");
			yield return null;
		}
		while(!agent.mm.isOnLocation) yield return null;
		agent.DropObject(food_sprite);

		// The appliance's first child, when present, is switched on and the food sprite hidden
		// while it cooks.
		if(appliance.transform.childCount > 0){
			appliance.transform.GetChild(0).gameObject.SetActive(true);
			food_sprite.GetComponent<SpriteRenderer>().enabled = false;
			AkSoundEngine.PostEvent("Pizza_Oven_Use", appliance.gameObject);
		}
		// This runs on Game.current rather than the agent, so the wait outlives this task; the
		// worker is freed at once.
		Game.current.StartCoroutine(QueueDeliveryTaskLater(food, food_sprite, appliance.GetComponent<Prefab>()));
		this.MoveNext();
	}
	
	private IEnumerator PlaceFoodOnTray(){
		agent.GrabObject(food_sprite.GetComponent<Prefab>());
		while(!agent.mm.MoveTo(order.Prep_marker.GetMarker().worldPosition())){
			agent.ShowThoughtBubble("unable 146");
			yield return null;
		}
		while(!agent.mm.isOnLocation) yield return null;
		agent.DropObject(food_sprite.GetComponent<Prefab>());
		order.PutOnTray(food_sprite, order.food[0].spriteOffset);

		// if order suddenly became not workable, toss out the sprite and cancel task
		if(order.canceled){
			Debug.Log("order canceled, throwing it away & stopping prep");
			ObjectPool.current.Dispose(order.tray.gameObject);
			order.tray = null;
			Fail();
			yield break;
		}

		// queue finish of the order
		Game.current.tasks.Enqueue(QueueType.RetailWorker, new RetailDeliverOrderTask(order, this.agent), 1060);
		this.MoveNext();
	}

	private IEnumerator QueueDeliveryTaskLater(Food food, Prefab food_sprite, Prefab appliance){
		// Waits PreparationDuration game minutes, then queues delivery carrying the sprite and the
		// appliance.
		yield return Util.WaitForGameMinutes(food.PreparationDuration);
		Game.current.tasks.Enqueue(QueueType.RetailWorker, new RetailDeliverOrderTask(order, food_sprite, appliance), 1050);
	}
	
	private GameObject CreateSprite(string name){
		// Pooled objects are reused, so the name, sprite and sorting layer are reset on each
		// fetch.
		GameObject o = ObjectPool.current.Fetch("NonPlaceable/Food", true);
		SpriteRenderer sr = o.GetComponent<SpriteRenderer>();
		o.name = name;
		sr.sprite = SpriteManager.Get (name);
		sr.enabled = true;
		sr.sortingLayerName = "Entities";
		return o;
	}

	public override void Fail(){
		// Marks the shared order canceled so sibling tasks stop, frees the prep marker and returns
		// the tray to the pool before base.Fail runs.
		if(order != null){
			order.canceled = true;
			if(order.PrepCart != null && order.Prep_marker != null){
				order.Prep_marker.marker.Release();
				order.Prep_marker = null;
			}
			if(order.tray != null) {
				ObjectPool.current.Dispose(order.tray.gameObject);
				order.tray = null;
			}
		}
		base.Fail();
	}
}
