/*
 * Smart object that advertises a 0.05 hunger reduction to agents. After a passenger has been in
 * use for more than 90, it cuts their hunger by 0.3 and counts one use on a `VendingMachine`
 * component on the same object, if there is one.
 */
using UnityEngine;
using System.Collections.Generic;

public class HungerUtility : SmartObject {
    private VendingMachine vendingMachine;

    protected override void Awake() {
        base.Awake();
        vendingMachine = GetComponent<VendingMachine>();
    }

    public override Dictionary<System.Type, float> Effects(Agent.BaseAgent agent){
        base.Effects(agent);
        effects[typeof(Needs.Hunger)] = -0.05f;
        return effects;
    }

    protected override bool Ready_FixedUpdate(Agent.Passenger cur) {
        base.Ready_FixedUpdate(cur);
        var hunger = cur.needs.Find<Needs.Hunger>();
        // The same test also sets the return value, so the effect is applied on the frame that
        // returns true; for example, a score of 0.2 becomes -0.1 and is clamped to 0.
        if (t_start[cur] > 90f) {
            hunger.score -= 0.3f;
            hunger.score = Mathf.Clamp01(hunger.score);
            if (vendingMachine != null) {
                vendingMachine.NumberUsesThisHour++;
            }
        }

        return (t_start[cur] > 90f);
    }
}
