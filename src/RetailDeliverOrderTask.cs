/*
 * Has an agent bring a food order to its customer. When a food sprite and an appliance are set,
 * the agent first carries the cooked food from the appliance to the order's prep spot. Each step
 * is a coroutine started from the action list, and it calls MoveNext when done or Fail when the
 * order is canceled or has lost its customer. The first constructor sets the sprite and appliance
 * so that the fetch step runs. The second constructor instead pins the task to one agent, which
 * ValidateAgent then enforces.
 */
using Agent;
using Newtonsoft.Json;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

[JsonObject(IsReference = true)]
public class RetailDeliverOrderTask : Task
{
    [JsonProperty] private FoodOrder order;
    [JsonProperty] private Prefab food_sprite;
    [JsonProperty] private Prefab appliance;
    [JsonProperty] private BaseAgent specificAgent;

    [JsonConstructor]
    protected RetailDeliverOrderTask() { }

    public RetailDeliverOrderTask(FoodOrder _order, Prefab _food_sprite, Prefab _appliance)
    {
        order = _order;
        food_sprite = _food_sprite;
        appliance = _appliance;
    }

    public RetailDeliverOrderTask(FoodOrder _order, BaseAgent _agent)
    {
        order = _order;
        specificAgent = _agent;

        if (specificAgent != null)
            specificAgent.Log("RetailDeliverOrderTask.Ctor_SIMPLE");
    }

    public override bool ValidateAgent(BaseAgent agent)
    {
        // When no agent is pinned, every agent is accepted.
        if(specificAgent == null || specificAgent == agent)
            return true;

        return false;
    }

    protected override void _Start()
    {
        // The action list is rebuilt: fetch the food when sprite and appliance are set, then deliver.
        actions.Clear();
        if (food_sprite != null && appliance != null)
            actions.Add(() => agent.StartCoroutine(GetCookedFood()));
        actions.Add(() => agent.StartCoroutine(DeliverOrder()));
        // This runs the step at curActionIndex, which need not be the first one.
        actions[curActionIndex]();
    }

    IEnumerator GetCookedFood()
    {
        if (agent != null)
            agent.Log("RetailDeliverOrderTask.GetCookedFood");

        var fs_sr = food_sprite.GetComponent<SpriteRenderer>();
        // The tray sprite and its offset both come from the first food item only.
        fs_sr.sprite = order.food[0].sprite;
        yield return agent.mm.SmartWalk(appliance.transform.position);
        agent.GrabObject(food_sprite, true);
        food_sprite.GetComponent<SpriteRenderer>().enabled = true;
        // Once the food is taken, the appliance's first child is hidden, if it has one.
        if (appliance.transform.childCount > 0)
            appliance.transform.GetChild(0).gameObject.SetActive(false);
        yield return agent.mm.SmartWalk(order.Prep_marker.GetMarker().worldPosition());
        agent.DropObject(food_sprite, true);
        order.PutOnTray(food_sprite, order.food[0].spriteOffset);
        // Cancellation is checked only after the food is on the tray, so the whole tray is
        // destroyed rather than just the food.
        if (order.canceled == true)
        {
            Debug.Log("order canceled, throwing it away & stopping prep");
            GameObject.Destroy(order.tray.gameObject);
            Fail();
            yield break;
        }
        MoveNext();
    }

    public IEnumerator DeliverOrder()
    {
        if (agent != null)
            agent.Log("RetailDeliverOrderTask.DeliverOrder");

        yield return agent.mm.SmartWalk(order.Prep_marker.GetMarker().worldPosition());
        agent.GrabObject(order.tray, true);
        order.tray.transform.localPosition = new Vector2(0, 0.2f);
        AkSoundEngine.PostEvent("Prep_Table_Grab", order.PrepCart.gameObject);
        // The marker is released before the null check, so it is freed even when delivery fails.
        order.Prep_marker.GetMarker().Release();
        if (order == null || order.Customer == null) { Fail(); yield break; }
        yield return agent.mm.SmartWalk(order.Customer.transform.position);
        agent.DropObject(order.tray, true);
        // The order is marked ready only after the tray has been dropped at the customer.
        order.ready = true;
        MoveNext();
    }

    public override void Fail()
    {
        if (agent != null)
            agent.Log("RetailDeliverOrderTask.Fail");

        base.Fail();
    }
}
