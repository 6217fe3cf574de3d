/*
 * Drives a passenger to use a SmartObject through three registered steps. First it walks toward
 * the object until within a random 5–10 unit radius, or into its zone when flow fields are on.
 * Next it subscribes to the object's line and runs a list of queue routines that is rebuilt
 * whenever the line moves. Last it walks to a marker and hands over to the task the object
 * supplies. While waiting, the object steers the task through agent.broadcast messages:
 * Current_Enter moves on from the waiting step, and Ready_Exit or Kicked end it. A parallel check
 * can switch to a staffed object of a compatible type nearby.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json;

[JsonObject(IsReference = true)]
public class GoUseTask : PassengerTask {

    [JsonProperty]
    public SmartObject obj;
    /// <summary>
    /// 表示自己的顺序编号。
    /// -1 = 没有
    /// </summary>
    [JsonProperty]
    public SmartQueue.Spot spot;
    /// <summary>
    /// True when this task was created by a line hop, which makes DistanceTrigger skip the
    /// best-object check.
    /// </summary>
    [JsonProperty]
    bool isChained;

    /// <summary>
    /// Queue routines that WaitForObject runs one at a time. The list is not serialized, so
    /// ResetActionQueue rebuilds it from the spot's node position.
    /// </summary>
    [JsonIgnore]
    List<IEnumerator> queue = new List<IEnumerator>();

    /// <summary>
    /// Game minute at or after which HopToDifferentLine next looks for another line.
    /// </summary>
    int nextPeriodicEval;

    /* ========== */

    [JsonConstructor]
    GoUseTask() {
    }

    public GoUseTask(SmartObject obj, bool _isChained = false) {
        this.obj = obj;
        isChained = _isChained;
    }

    /// <summary>
    /// Appends each pending queue routine, one per line, after the object name.
    /// </summary>
    public override string ToString() {
        string output = string.Empty;
        for (int i = 0; i < queue.Count; i++) {
            output += queue[i] + "\n";
        }
        return base.ToString() + " " + obj.name + "\n" + output;
    }

    /// <summary>
    /// Undoes everything this task set up: the broadcast handler, the waiting and wandering flags,
    /// the line spot and the object subscription.
    /// </summary>
    public override IEnumerator Abort() {
        if (agent.broadcast != null) agent.broadcast -= OnEvent;
        agent.isWaitingInLine = false;
        agent.isWandering = false;

        if (spot != null) spot.LeaveQueue();
        if (obj != null) obj.Unsubscribe(agent);

        yield break;
    }

    protected override void _Start() {
        agent.broadcast += OnEvent;

        // 移动 .. 进入使用区域。
        actions.Add(() => {
            Async(MoveNearObject());
        });

        // 等待 .. 等待轮到自己进展的起点。
        actions.Add(() => {
            Async(WaitForObject());
        });

        // 走到 .. 使用区域。
        actions.Add(() => {
            Async(MoveMarker());
        });

        actions[curActionIndex]();
    }

    void OnEvent (object sender, string message, object context = null) {
        agent.Log("msg: " + message + " " + context);

        if (isDone) {
            Debug.LogError("received obj event from done GoUseTask...");
            return;
        }

        if (message == "Current_Enter") {
            // The sender replaces obj, so the object that admitted the agent is the one whose
            // marker is used next.
            obj = (SmartObject)sender;
            agent.isWaitingInLine = false;
            spot = null;
            queue.Clear();
            // Sets the index to the waiting step (index 1 of the three actions in _Start) before
            // MoveNext, whichever step was running.
            curActionIndex = 1;
            MoveNext();
        }

        if (message == "LineHasMoved") {
            if (agent.debugger == true) Debug.Log("线路已移动" + context);
            // The context carries the agent's new node position, and the routine list is rebuilt
            // from it.
            ResetActionQueue((int)context);
        }

        if (message == "Ready_Exit") {
            OnDone();
        }

        if (message == "Kicked") {
            agent.broadcast -= OnEvent;
            agent.isWaitingInLine = false;
            agent.isWandering = false;
            if (spot != null) spot.LeaveQueue();
            if (obj != null) obj.Unsubscribe(agent);
            // Unlike Abort, this branch also clears the task runner's inactive tasks.
            agent.tr.ClearInactiveTasks();
            OnDone();
        }
    }


    IEnumerator PeriodicEval() {
        // The first check comes 10 game minutes after queuing starts.
        nextPeriodicEval = GameTimer.Minute + 10;

        while (true) {
            // This polls every frame. HopToDifferentLine only does real work once nextPeriodicEval
            // has been reached.
            if (HopToDifferentLine() == true) {
                // Task completed.
                if (spot != null) spot.LeaveQueue();
                if (obj != null) obj.Unsubscribe(agent);
                OnDone();
                break;
            }
            yield return null;
        }
    }

    bool HopToDifferentLine() {
        if (agent.isWaitingInLine && GameTimer.Minute >= nextPeriodicEval) {
            // Random.Range with ints excludes the maximum, so later checks come 3 to 14 game
            // minutes apart.
            nextPeriodicEval = GameTimer.Minute + UnityEngine.Random.Range(3, 15);

            if (obj.requiresStaff && obj.IsStaffed() == false) {
                List<SmartObject> proximal = null;
                // Searches a 20 by 20 square centred on the agent.
                Game.current.smartObjTree.SearchArea(agent.transform.position.x - 10f, agent.transform.position.y - 10f, 20f, 20f, ref proximal);
                foreach (SmartObject pseudoObj in proximal) {
                    // IsAssignableFrom accepts a candidate whose type is obj's type or a base of
                    // it, as long as it is staffed. For example, if obj is a subtype of a staffed
                    // object's type, that object qualifies.
                    if (pseudoObj != null && pseudoObj != obj && pseudoObj.GetType().IsAssignableFrom(obj.GetType()) && pseudoObj.IsStaffed() == true) {
                        // The replacement task is chained, so it heads straight for the new object
                        // without re-running CheckStillBestObject.
                        agent.tr.Add(new GoUseTask(pseudoObj, true));
                        agent.Log("交换线路与" + obj.guid() + " to " + pseudoObj.guid());
                        return true;
                    }
                }
            }
        }
        return false;
    }

    public override void OnDone() {
        base.OnDone();

        if (agent.broadcast != null) agent.broadcast -= OnEvent;
        agent.isWaitingInLine = false;
        agent.isWandering = false;
        if (agent.debugger) {
            agent.Log("OnDone");
            Debug.Log(agent.debug.Join(e => e, "\n"));
        }
    }

    IEnumerator MoveNearObject() {
        Vector3 objPosition = obj.GetInitialMovementTarget(agent);
        Zone zone = obj.GetZone(agent);
        // The early-stop radius is drawn once per walk, so queuing agents halt at varied
        // distances.
        float radius = UnityEngine.Random.Range(5f, 10f);
        // The start frame is recorded so DistanceTrigger can tell whether any frame passed before
        // it fired.
        int start = Time.frameCount;

        if (Game.current.USE_FLOWFIELDS && zone != null) {
            agent.mm.MoveTo(zone);
            while (!agent.mm.isOnLocation) {
                yield return null;
            }
        } else {
            // If MoveTo fails, no waiting happens and the final DistanceTrigger fires at once,
            // with wasInstant true.
            if (agent.mm.MoveTo(obj.transform.position)) {
                float dist;
                while (!agent.mm.isOnLocation) {
                    if ((dist = Vector3.Distance(agent.transform.position, objPosition)) < radius) {
                        DistanceTrigger(Time.frameCount - start == 0);
                        yield break;
                    }
                    yield return null;
                }
            }
        }

        DistanceTrigger(Time.frameCount - start == 0);
    }

    bool CheckStillBestObject(bool wasInstant) {
        agent.Log("ValidateObject @ " + Time.frameCount);
        // When no object of this type is wanted any more, the task just ends.
        if (agent.needs.FindBestObject(obj.GetType()) == null) {
            agent.Log("ChangeIntent to " + agent.needs.desiredState + ", from " + obj + $" (available={obj.IsAvailable(agent)})");
            OnDone();
            return false;
        }

        // When a different object of the same type is now best, the task ends and the agent
        // returns to CheckNeeds with the task runner reset.
        if (agent.needs.bestObject != obj) {
            agent.Log("ChangeIntent to " + agent.needs.bestObject + ", from " + obj + $" (available={obj.IsAvailable(agent)})");
            OnDone();
            agent.needsEvaluated = true;
            agent.tr.Reset();
            agent.fsm.ChangeState(Agent.BaseAgent.State.CheckNeeds);
            return false;
        }

        return true;
    }

    void DistanceTrigger(bool wasInstant) {
        if (!isChained && !CheckStillBestObject(wasInstant)) return;

        if (agent.debugger) Debug.Log("distance trigger");

        // The velocity is restored after StopImmediate, so the agent keeps its momentum while the
        // path is cleared.
        Vector2 velocity = agent.mm.velocity;
        agent.mm.StopImmediate();
        agent.mm.velocity = velocity;

        MoveNext();
    }

    IEnumerator WaitForObject() {
        if (spot == null) {
            agent.Log("TryReserve @ " + Time.frameCount);
            // Subscribe hands back the agent's spot in the line. When a spot already exists, such
            // as a restored one, this is skipped.
            if (!obj.Subscribe(agent, out spot)) {
                Debug.LogError("Failed to subscribe! agent=" + agent.transform.position + " " + agent.guid() + " obj=" + obj.name + " at " + obj.transform.position, agent.gameObject);
                Fail();
                yield break;
            }
        }

        if (spot != null) {
            ResetActionQueue(spot.nodePosition);
            agent.isWaitingInLine = true;
            Async(PeriodicEval());
            // The loop reads queue[0] on every step rather than caching it. When LineHasMoved or
            // FindSpot rebuild the list during a yield, the loop goes on with the new first
            // routine.
            while (queue.Count > 0) {
                while (queue[0].MoveNext()) {
                    yield return queue[0].Current;
                }
                queue.RemoveAt(0);
            }
            agent.Log("不应该到这里");
            spot = null;
            MoveNext();
        }
    }


    IEnumerator MoveMarker() {
        Marker marker;
        bool success;
        // The loop retries until a move is accepted. Each failed round waits 5 game minutes, tries
        // the nearest walkable grid cell, and waits 5 more if that fails too.
        do {
            marker = obj.FindMarker(agent);
            Vector2 position;
            success = agent.mm.MoveTo(position = marker == null ? obj.PseudoMarker(agent) : marker.worldPosition());

            if (!success) {
                agent.ShowThoughtBubble("Stuck!");
                yield return Util.WaitForGameMinutes(5f);

                Vector2 nearest;
                if (agent.mm.FindNearestWalkable(Game.current.WorldToGameCoords(position), out nearest)) {
                    success = agent.mm.MoveToGrid(nearest);
                    if (!success) {
                        yield return Util.WaitForGameMinutes(5f);
                    }
                }
            }
        } while (!success);

        while (!agent.mm.isOnLocation) {
            yield return null;
        }

        if (marker != null) {
            agent.OnMovement(marker.direction);
        }

        obj.HandleEvent(agent, "Ready_Enter");

        PassengerTask next_task = obj.GetTask(agent);
        if (next_task != null) {
            // The handler is detached before the object's task is added, so later object messages
            // no longer reach this task.
            if (agent.broadcast != null) agent.broadcast -= OnEvent;
            agent.tr.Add(next_task);
            MoveNext();
        } else {
            // Halt. As it's up to the object to resume the task manager.
            while (true) {
                yield return null;
            }
        }
    }


    IEnumerator Enqueue() {
        // Replaces spot with the one the line's Enqueue returns for this agent.
        spot = spot.queue.Enqueue(agent);
        yield break;
    }
    
    // 首要动机是更新队列，从结论里面找到自己。
    IEnumerator FindSpot() {
        // Rebuilding clears the list that holds this routine, so WaitForObject continues with the
        // fresh plan.
        ResetActionQueue(spot.nodePosition);
        yield return null;
    }

    // 履行动机：「更新指针」
    // 前面的动作已经移动到自己应在的spot了，现在要告诉「下一个人」「轮到你了」。
    IEnumerator NotifyNext(int positionInLine, Vector2 facing) {
        agent.Log("notify next @ " + positionInLine);
        // A zero facing means the agent faces the object.
        if (facing == Vector2.zero) {
            agent.OnMovement(obj.transform.position - agent.transform.position);
        } else {
            agent.OnMovement(facing);
        }
        // Tells the spot behind this one, one past positionInLine, that it can advance.
        spot.NotifyNext(positionInLine + 1);
        yield break;
    }

    IEnumerator Move(Vector2 position) {
        bool success = agent.mm.MoveTo(position);
        agent.Log("move [" + (success ? "SUCCESS" : "FAILED") + "]  " + position + " posInLine=" + (spot == null ? "null" : spot.nodePosition.ToString()));
        while (!agent.mm.isOnLocation) {
            yield return null;
        }
    }

    IEnumerator Move(List<Vector2> waypoints) {
        agent.mm.SetWaypoints(waypoints);
        while (!agent.mm.isOnLocation) {
            yield return null;
        }
    }

    IEnumerator WaitPatiently() {
        while (true) {
            yield return null;
        }
    }

    /// <summary>
    /// The default radius of 0.5 keeps the agent almost still. ResetActionQueue passes zoneRadius +
    /// 1 instead.
    /// </summary>
    IEnumerator Wander(Vector2 origin, float radius = 0.5f) {
        agent.Log("Wander @ " + origin + " dist=" + radius);
        WanderTask t = new WanderTask(agent);
        t.obj = obj;
        t.anchor = origin;
        t.maxDistance = radius;
        var routine = t.WanderAtPosition();
        while (routine.MoveNext()) {
           yield return routine.Current;
        }
    }

    void DebugQueue() {
        string output = string.Empty;
        for (int i = 0; i < queue.Count; i++) {
            output += queue[i] + "\n";
        }
        if (agent.debugger) Debug.Log(output);
    }

    void ResetActionQueue(int mySpot) {
        queue.Clear();
        if (spot == null) Debug.Log("obj="+obj+" spot="+spot+" agent="+agent.guid());
        // Queue geometry is used only when it has a path. Otherwise the object's own adhoc
        // geometry and pseudo markers position the agent.
        SmartQueueGeometry util = (spot.queue.geometry != null && spot.queue.geometry.path.Count > 0) ? spot.queue.geometry : null;
        AdhocQueueGeometry adhoc = util != null ? util.adhocGeometry : obj.adhocGeometry;
        if (adhoc == null) Debug.Log("util null for " + obj + " spot="+spot.nodePosition + " obj.adhoc="+obj.adhocGeometry);
        adhoc.MaybeRecalculate();

        Vector2 mypos = Game.current.WorldToGameCoords(agent.transform.position);
        float posInLine;
        Vector2 effectEnd;
        // Each path node holds SUBNODES fixed spots, so 3 nodes give 3 × SUBNODES.
        int fixedSpotCount = (util == null) ? 0 : util.path.Count*SmartQueueGeometry.Node.SUBNODES;
        if (mySpot == -1) {
            // 没有自己。
            posInLine = util == null ? 0 : util.queue.Count();
            // The line already runs past the fixed spots, or the queue has no geometry path, so
            // the agent joins without walking to its end.
            if (util == null || posInLine > fixedSpotCount) {
                queue.Add(Enqueue());
                queue.Add(FindSpot());
                DebugQueue();
                return;
            } else {
                queue.Add(Move(util.bumpedEndpoint));
                queue.Add(Enqueue());
                queue.Add(FindSpot());
                DebugQueue();
                return;
            }
        } else if (util != null) {
            // 有自己。
            posInLine = util.queue.Count();
            effectEnd = util.bumpedEndpoint;
            // Spots past the fixed ones become a local index for GetPseudoMarker. For example, 20
            // with 12 fixed spots becomes 8.
            if (mySpot >= fixedSpotCount) {
                mySpot -= fixedSpotCount;
            } else {
                // 是固定点
                bool inFootprint = adhoc.footprint.Contains(mypos) || mypos == effectEnd;
                // An agent outside the footprint first walks to the bumped endpoint, and the path
                // to its subnode starts from there.
                if (!inFootprint) {
                    queue.Add(Move(mypos = effectEnd));
                }
                bool instant;
                queue.Add(Move(adhoc.PathToSubnode(mypos, mySpot, out instant)));
                // An agent already in the footprint with a real walk notifies the next spot only
                // after arriving. Otherwise the notification is put first, so the next agent
                // starts moving at once.
                if (inFootprint && !instant) {
                    queue.Add(NotifyNext(mySpot, adhoc.getFacingAtSpot(mySpot)));
                } else {
                    queue.Insert(0, NotifyNext(mySpot, adhoc.getFacingAtSpot(mySpot)));
                }
                queue.Add(WaitPatiently());
                DebugQueue();
                return;
            }
        } else {
            // Without geometry, the agent's place is one past the number the object's manager
            // holds.
            posInLine = obj.manager.Count() + 1;
            effectEnd = obj.transform.position;
        }

        Vector2 target;
        int zoneRadius;
        if (adhoc.GetPseudoMarker(agent, agent.isWandering, posInLine, mySpot, out target, out zoneRadius)) {
            // Adds fixedSpotCount back, so local 3 with 12 fixed spots notifies from 15.
            queue.Add(NotifyNext(mySpot + fixedSpotCount, Vector2.zero));
            queue.Add(Move(target));
            queue.Add(Wander(target, zoneRadius + 1));
        } else {
            // When no pseudo marker is found, only WaitPatiently is queued, so the agent stays
            // where it is.
            Debug.LogError("获得特殊标记失败：" + obj + " spot=" + (mySpot+fixedSpotCount) + " at=" + agent.transform.position, agent.gameObject);
        }
        queue.Add(WaitPatiently());
        DebugQueue();
    }
}
