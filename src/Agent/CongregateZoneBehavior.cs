/*
 * Walks an agent into a zone at a fixed speed of 1, then keeps it wandering between random points
 * inside the zone until the caller's isFinished check returns true. run drives the approach. On
 * arrival it invokes the callback and hands control to PickTarget. PickTarget chooses a point and
 * delegates the walk and the pause there to MoveTarget.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Agent
{
    public class CongregateZoneBehavior : AgentBehavior
    {
        private Zone zone;
        private BaseAgent agent;

        private float originalSpeed;

        public CongregateZoneBehavior(BaseAgent agent, Zone zone) :
        base()
        {
            this.agent = agent;
            this.zone = zone;
        }

        public override IEnumerator run(Func<bool> isFinished, Action onArrival = null)
        {
            // The speed is saved here so it can be restored once the loop ends.
            originalSpeed = agent.mm.speed;
            agent.mm.speed = 1f;

            agent.mm.MoveTo(zone);

            while (!isFinished())
            {
                if (agent.mm.isOnLocation)
                {
                    onArrival?.Invoke();
                    // PickTarget only returns after isFinished is true, so the loop ends right
                    // after it and onArrival runs at most once.
                    yield return PickTarget(isFinished);
                }
                yield return null;
            }

           agent.mm.speed = originalSpeed;
        }

        private IEnumerator PickTarget(Func<bool> isFinished)
        {
            Vector2 target = agent.transform.position;

            while (!isFinished())
            {
                //instead of just possible placement positions, get all positions in the zone and pick one at random
                Vector2 position = zone.coordinates[UnityEngine.Random.Range(0, zone.coordinates.Count)];
                // The random offset of 0 to 1 on each axis puts the target inside the chosen cell;
                // coordinate (3,5) becomes somewhere between (3,5) and (4,6).
                position.x += UnityEngine.Random.Range(0f, 1f);
                position.y += UnityEngine.Random.Range(0f, 1f);
                target = position;
                yield return MoveTarget(target, isFinished);
            }
        }

        private IEnumerator MoveTarget(Vector2 target, Func<bool> isFinished)
        {
            agent.mm.MoveTo(target);
            while (!isFinished())
            {
                if (agent.mm.isOnLocation)
                {
                    // After a pause of 45 to 240 game seconds, control returns to PickTarget for
                    // the next point.
                    yield return Util.WaitForGameSeconds(UnityEngine.Random.Range(45f, 240f));
                    yield break;
                }
                yield return null;
            }
        }
    }
}
