/*
 * Turns a checked bag lying on the ground into a smart object that only a passenger who checked it
 * can use. While enabled it has a collider and is registered in the object cache. When its user is
 * ready, the bag is grabbed, the GetBags need is disabled and the component switches itself off. A
 * bag nobody is using is returned to the pool once 120 game minutes have passed since it was
 * enabled.
 */
using Agent;
using System.Collections.Generic;
using UnityEngine;

public class LuggageUtility : SmartObject
{
    public Luggage luggage;

    int expires_at;

    public LuggageUtility() {
        
    }

    public void OnPool()
    {
        this.enabled = false;
    }

    protected override void Awake()
    {
        base.Awake();

        this.luggage = this.GetComponent<Luggage>();
    }

    void OnEnable()
    {
        // The expiry is reset and a new collider added on each enable, and OnDisable destroys that
        // collider and unregisters the object.
        expires_at = GameTimer.Minute + 120;
        this.gameObject.AddComponent<BoxCollider2D>();
        ObjectCache.instance.smartObjects.Add(this);
    }

    void OnDisable()
    {
        ObjectCache.instance.smartObjects.Remove(this);
        Destroy(this.GetComponent<BoxCollider2D>());
    }

    protected override void Update()
    {
        base.Update();

        // Even after expiry, disposal waits until no agent is using the object.
        if (curAgents.Count == 0 && GameTimer.Minute >= expires_at)
            ObjectPool.current.Dispose(this.gameObject);
    }

    public override bool IsAvailable(Passenger agent)
    {
        if (!base.IsAvailable(agent)) return false;
        
        return agent.checkedBags.Contains(luggage);
    }

    public override Dictionary<System.Type, float> Effects(BaseAgent agent)
    {
        base.Effects(agent);
        
        // A passenger who checked this bag sees a GetBags effect of -1, while others get only the
        // base effects.
        if ((agent as Passenger).checkedBags.Contains(luggage))
            effects[typeof(Needs.GetBags)] = -1;

        return effects;
    }

    protected override bool Ready_FixedUpdate(Passenger cur)
    {
        base.Ready_FixedUpdate(cur);
        
        cur.GrabObject(luggage.prefab);
        cur.needs.Disable<Needs.GetBags>();
        return true;
    }

    protected override void Ready_Exit(Passenger cur)
    {
        base.Ready_Exit(cur);

        this.enabled = false;
    }
}
