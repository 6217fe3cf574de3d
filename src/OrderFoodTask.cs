using System.Collections;
using Agent;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// A passenger's meal after ordering at a register: wander the cafe until a worker brings the tray,
/// pick it up, eat, then leave the tray to be thrown away. The order is shared with the register
/// and the kitchen tasks, so it is saved by reference.
/// </summary>
[JsonObject(IsReference = true)]
public class OrderFoodTask : PassengerTask {

    [JsonProperty]
    private FoodOrder order;

    [JsonConstructor]
    protected OrderFoodTask() { }

    public OrderFoodTask(Passenger _agent, FoodOrder _order) {
        agent = _agent;
        order = _order;
    }

    protected override void _Start() {
        actions.Add(() => Async(WaitForFood()));
        actions.Add(() => Async(EatFood()));
        actions[curActionIndex]();
    }

    /// <summary>
    /// Leaves the register free for the next customer; a canceled order fails the task.
    /// </summary>
    IEnumerator WaitForFood() {
        while (!order.ready) {
            if (order.canceled) {
                agent.ShowThoughtBubble("no food?");
                Fail();
                yield break;
            }
            // The wander can end on its own timer, so it is started again until the food comes.
            yield return Async(agent.mm.WanderNearby(() => order.ready || order.canceled, 3f));
            yield return null;
        }
        MoveNext();
    }

    /// <summary>
    /// The worker set the tray down where the passenger stood. Eating takes 10 to 20 game minutes
    /// and takes 0.5 off hunger.
    /// </summary>
    IEnumerator EatFood() {
        if (order.tray == null) {
            MoveNext();
            yield break;
        }
        if (!agent.carriedItems.Contains(order.tray)) {
            yield return agent.mm.SmartWalk(order.tray.transform.position);
            agent.GrabObject(order.tray, true);
            order.tray.transform.localPosition = new Vector2(0, 0.2f);
        }

        yield return Util.WaitForGameMinutes(Random.Range(10f, 20f));

        var hunger = agent.needs.Find<Needs.Hunger>();
        if (hunger != null) {
            hunger.score = Mathf.Clamp01(hunger.score - 0.5f);
        }
        // The tray now counts as the passenger's rubbish.
        Game.current.dirtyFloorManager.OnEatFood(agent, order.tray);
        order.tray = null;
        MoveNext();
    }

    /// <summary>
    /// Cancels the order so the kitchen stops; a tray already delivered goes back to the pool.
    /// </summary>
    public override IEnumerator Abort() {
        order.canceled = true;
        if (order.ready && order.tray != null) {
            if (agent.carriedItems.Contains(order.tray)) {
                agent.DropObject(order.tray, true);
            }
            ObjectPool.current.Dispose(order.tray.gameObject);
            order.tray = null;
        }
        yield break;
    }
}
