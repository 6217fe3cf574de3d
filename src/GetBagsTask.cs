/*
 * Walks a passenger through collecting checked luggage in three coroutine stages queued in _Start:
 * reach the claim area, wander nearby until a bag is ready, then step up to each bag on the
 * carousel and take it. Each stage hands over to the next by calling MoveNext, or ends the whole
 * task early with OnDone, Fail or OnTimeout. All stages share expiresAt, the deadline set on
 * entering the waiting stage and checked by isTimeout. When the flight has no carousel, the
 * passenger goes to the flight's luggage location and is later sent to a LuggageUtility object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Agent;
using Needs;
using UnityEngine;

/**
 * 从带盘子走到带盘子 检查带盘子上 拿包
 * 多次迭代 如果意外
 */
[Serializable]
[Newtonsoft.Json.JsonObject(IsReference = true)]
public class GetBagsTask: PassengerTask {
    /// <summary>
    /// Deadline in game minutes. It is serialized with the task, and zero means it has not been set
    /// yet.
    /// </summary>
    [Newtonsoft.Json.JsonProperty]
    private int expiresAt;
    [Newtonsoft.Json.JsonConstructor]
	protected GetBagsTask() {}

	public GetBagsTask(Passenger _agent) {
        agent = _agent;
    }
    /// <summary>
    /// The order of the added entries is the stage order. Invoking actions[curActionIndex] starts
    /// at whatever stage that index points to, not always the first.
    /// </summary>
    protected override void _Start() {
        actions.Add(() => { Async(GoToArea()); });
        actions.Add(() => { Async(WaitForAndGetBags()); });
        actions.Add(() => { Async(InterceptBagsOnCarousel()); });
        actions[curActionIndex].Invoke();
    }

    /// <summary>
    /// Added to GameTimer.Minute, so the wait limit is 90 game minutes.
    /// </summary>
    static int timeout = 90;

    IEnumerator GoToArea() {
        if(agent.flight.carousel != null) {
            Zone zone = agent.flight.carousel.GetZone();
            if(zone != null) {
                agent.mm.MoveTo(zone);
                while(!agent.mm.isOnLocation) { yield return null; }
                // Tiles are removed from this copy, not from zone.coordinates, so the zone keeps
                // its full list.
                List<Vector2> copy = new List<Vector2>();
                copy.AddRange(zone.coordinates);
                // Assumes the zone has at least one coordinate. Indexing [0] on an empty list
                // throws.
                Vector2 pos = zone.coordinates[0];
                // 他们去拿包同时继续走 但是有些地方空间太小了 所以找一个可用的地方
                while(copy.Count > 0) {
                    // Tiles are sampled at random without replacement, yielding one frame per
                    // occupied tile. If every tile is occupied, pos keeps the last occupied tile
                    // tried and the passenger moves there anyway.
                    pos = copy[UnityEngine.Random.Range(0, copy.Count)];
                    if(Game.current.Map().FindObjectAt(pos) != null) {
                        yield return null;
                        copy.Remove(pos);
                    } else {
                        break;
                    }
                }
                agent.mm.MoveTo(pos);
                while(!agent.mm.isOnLocation) { yield return null; }
            } else {
                agent.mm.MoveTo(agent.flight.carousel.transform.position);
                // Arrival also counts once within 5 units of the carousel, because its position
                // may not be reachable.
                while(!agent.mm.isOnLocation && Vector2.Distance(agent.flight.carousel.transform.position, (Vector2)(agent.transform.position)) > 5) { yield return null; }
            }
        } else if (agent.flight.luggageLocation != null) {
            agent.mm.MoveTo((Vector2)agent.flight.luggageLocation);
            while(!agent.mm.isOnLocation) { yield return null; };
        } else {
            // With neither a carousel nor a luggage location there is nowhere to go, so the need
            // is disabled and failed immediately.
            agent.ShowThoughtBubble("bags?");
            agent.needs.Disable<GetBags>();
            agent.satisfaction.Fail<GetBags>();
            OnDone();
            yield break;
        }
        agent.mm.StopImmediate();
        MoveNext();
    }

    IEnumerator WaitForAndGetBags(){
        // The deadline is set only on first entry, so re-entering does not extend it. Entering at
        // minute 100 gives expiresAt = 190.
        if(expiresAt == 0) { expiresAt = GameTimer.Minute + timeout; }
        // A chance of 1 always scans, so a bag that is already ready skips wandering entirely.
        if(interrupt_wander(1)) {
            interrupt();
            yield break;
        } 
        while (true) {
            WanderTask wanderTask = new WanderTask(agent);
            wanderTask.maxDistance = 5f;
            if (agent.flight.carousel != null) {
                wanderTask.anchor = agent.flight.carousel.placeableObject.MiddleGamePosition();
            } else {
                var zones = Game.current.Map().ZonesByType(Zone.ZoneType.BaggageClaim);
                if(zones.Count > 0) {
                    wanderTask.anchor = zones[0].GetMidpoint();
                } else {
                    wanderTask.anchor = agent.transform.position;
                }
            }
            wanderTask.indoorsOnly = true;
            wanderTask.interrupt_condition = interrupt_wander_maybe;
            wanderTask.interrupt_action = () => { interrupt(); };
            yield return Async(wanderTask.WanderArea());

            // Pauses for 0.5–5 minutes, i.e. 30–300 game seconds. Each frame there is a 5% chance
            // to check the bags.
            double pauseExpiration = GameTimer.Second + UnityEngine.Random.Range(0.5f, 5f) * 60;
            while(GameTimer.Second < pauseExpiration) {
                if(interrupt_wander(.05)) {
                    interrupt();
                    yield break;
                }
                yield return null;
            }

            // The timeout is checked only after a full wander-and-pause cycle, so the deadline can
            // be overrun by up to one cycle.
            if(isTimeout()) {
                OnTimeout("等待中断");
                yield break;
            }
        }
    }

    // ideally this should mostly be covered by Task.OnTimeout
    private void OnTimeout(string reason = null) {
        agent.satisfaction.Fail<GetBags>();
        agent.needs.Disable<GetBags>();
        Fail();
    }

    private bool isTimeout() {
        // While the flight is in ManualBaggageInbound status the deadline never fires.
        return GameTimer.Minute >= expiresAt && !agent.flight.isStatus(Flight.Status.ManualBaggageInbound);
    }

    private void interrupt() {
        // Without a carousel there are no bags to intercept, so the passenger instead uses the
        // best nearby LuggageUtility object, if any, and the task ends as done.
        if(agent.flight.carousel == null) {
            // search for nearby trash, luggage cart
            agent.needs.SetScope(typeof(LuggageUtility));
            SmartObject bestUtilityOption = agent.needs.FindBestObject();
            if(bestUtilityOption != null) {
                agent.tr.Add(new GoUseTask(bestUtilityOption));
            }
            OnDone();
            return;
        }
        // Only reached when a carousel exists, which lets InterceptBagsOnCarousel dereference it
        // safely.
        MoveNext();
    }

    private bool interrupt_wander_maybe() { return interrupt_wander(.01); }
    /// <summary>
    /// The random gate comes first, so most calls return false without scanning. It returns true
    /// only if some bag is at AgentArrivalUtility or ReadyCarousel.
    /// </summary>
    private bool interrupt_wander(double chance = .01) {
        if(RandomInstance.rand.NextDouble() < chance) {
            foreach(var bag in agent.checkedBags) {
                if(bag.state == Luggage.State.AgentArrivalUtility || bag.state == Luggage.State.ReadyCarousel) {
                    return true;
                }
            }
        }
        return false;
    }

    private IEnumerator InterceptBagsOnCarousel() {
        Vector2 pos = agent.flight.carousel.placeableObject.MiddleGamePosition(); // walk to middle
        if(Vector2.Distance(agent.transform.position, pos) > 5) {
            agent.mm.MoveTo(pos);
            while(!agent.mm.isOnLocation) {
                if(Vector2.Distance(agent.transform.position, pos) <= 5) { break; }
                yield return null;
            }
        }

        // simple check order
        List<Luggage> remaining = agent.checkedBags.FindAll(e=>e.state != Luggage.State.AfterCarousel).OrderBy(e=>e.available_at).ToList();
        // Bags are handled in available_at order, and bags already AfterCarousel are excluded.
        foreach(Luggage bag in remaining) {
            bool skip = false;
            // Waits until the bag's time arrives or it is marked ready. It stops waiting for this
            // bag if the bag is reassigned to another passenger.
            while(GameTimer.Minute < bag.available_at && bag.state != Luggage.State.ReadyCarousel) {
                if(isTimeout()) {
                    OnTimeout();
                    yield break;
                }
                if(bag.passenger != agent) { skip = true; break; } // someone else took the bag!
                yield return null;
            }
            if(skip) { continue; }

            // shortcut if you can see the object
            while (Vector2.Distance(agent.transform.position, bag.transform.position) > 1.25f) {
                // Steps straight toward the bag at 2 units per tick instead of path-finding. It
                // stops within 1.25 units.
                var newPosition = Vector3.MoveTowards(agent.transform.position, bag.transform.position, 2 * GameTimer.tick);
                agent.LookAt(newPosition);
                PlaceableObject obj = Game.current.Map().FindObjectAt(Game.current.WorldToGameCoords(newPosition));
                // Stops before stepping onto the carousel object itself. The next loop then waits
                // for the moving bag to come within 1.5 units.
                if(obj != null && obj.name == "行李传送带") {
                    agent.Log("事故传送带于" + newPosition + " am at " + agent.transform.position);
                    break;
                }
                if (bag.passenger != agent) { skip = true; break; } // someone else took the bag!
                agent.transform.position = newPosition;
                yield return null;
            }
            if (skip) { continue; }
            while (Vector2.Distance(agent.transform.position, bag.transform.position) > 1.5f) {
                if(isTimeout()) {
                    OnTimeout("collision wait");
                    yield break;
                }
                if(agent.debugger) { Debug.Log("传送带等待……"); }
                if(bag.passenger != agent) { skip = true; break; } // someone else took the bag!
                yield return null; //colliding with a bag, so wait
            }
            if (skip) { continue; }
            agent.flight.carousel.GetBag(agent, bag);
        }

        // lost bags take so long, just give up and assume we got them!
        if(agent.nLostBags > 0) {
            // With any lost bags this loop ends only through the timeout path, which fails the
            // need.
            while(true) {
                if(isTimeout()) {
                    OnTimeout("等待丢失包裹");
                    yield break;
                }
                yield return null;
            }
        }

        // Success path, reached only when there are no lost bags.
        agent.needs.Disable<GetBags>();
        agent.satisfaction.Succeed<GetBags>();
        MoveNext();
    }
}
