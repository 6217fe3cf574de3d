/*
 * Runs a staff agent that picks a desk-like smart object, walks to it and stays there, while a
 * shared task queue can pull it away for jobs. The state coroutines chain through fsm.ChangeState:
 * FindWork_Enter fills rank via EvaluateWorkSortOrder, MoveToWork_Enter walks to the object's zone
 * and then to a marker, and Work_Enter idles there and re-scores every 4 to 10 game minutes.
 * MonitorTasks polls every 5 game minutes and, on a reservation, switches to Task, where the work
 * is paused and the task started. rank, marker and task are shared by these coroutines and saved
 * through StaffAgentData.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MonsterLove.StateMachine;

namespace Agent
{
    public class Staff : BaseAgent
    {
        /// <summary>
        /// Job reserved from the shared task manager; while it is set, Work_Enter advances it
        /// instead of doing desk work, and MonitorTasks will not reserve another.
        /// </summary>
        protected Task task;
        /// <summary>
        /// The Smart Object that I should work on.
        /// </summary>
        [NonSerialized]
        public ObjectRank rank;
        /// <summary>
        /// The marker for my location.
        /// </summary>
        [NonSerialized]
        public MarkerContainer marker;
        /// <summary>
        /// Component types a smart object must carry to be scored by EvaluateWorkSortOrder; filled
        /// by SetObjectTypes, which subclasses override.
        /// </summary>
        protected List<Type> mySmartObjectTypes = new List<Type>();
        /// <summary>
        /// Kept so Task_Enter can stop the polling while a task runs; Inspect also reads it.
        /// </summary>
        protected Coroutine MonitorTasks_routine;

        public SmartObject currentObject
        {
            get
            {
                return rank != null ? rank.smartObject : null;
            }
        }

        /// <summary>
        /// Registers in the game's staff list and starts task polling; OnPool undoes both.
        /// </summary>
        public override void OnSpawn()
        {
            base.OnSpawn();
            Game.current.staff.Add(this);
            MonitorTasks_routine = StartCoroutine(MonitorTasks());
        }

        /// <summary>
        /// Clears rank, marker and task so a reused instance starts without the previous agent's
        /// work, and stops every coroutine this component started, MonitorTasks included.
        /// </summary>
        public override void OnPool()
        {
            base.OnPool();
            Game.current.staff.Remove(this);
            task = null;
            rank = null;
            marker = null;
            StopAllCoroutines();
        }

        /// <summary>
        /// Reuses a data object passed in by a subclass or creates a StaffAgentData, lets the base
        /// fill its fields first, then adds the three staff fields; ReturnData reads them back in
        /// the same shape.
        /// </summary>
        public override object GetData(object obj = null)
        {
            StaffAgentData data;
            if (obj == null)
                data = new StaffAgentData();
            else
                data = obj as StaffAgentData;
            data = base.GetData(data) as StaffAgentData;
            data.rank = rank;
            data.marker = marker;
            data.task = task;
            return data;
        }

        public override void ReturnData(object obj)
        {
            base.ReturnData(obj);
            StaffAgentData data = obj as StaffAgentData;
            rank = data.rank;
            marker = data.marker;
            task = data.task;
        }

        protected override void Awake()
        {
            base.Awake();
            initialState = BaseAgent.State.FindWork;
            // Filled here so the type list exists before any FindWork evaluation runs.
            SetObjectTypes();

            mm.hackNoForces = true;

            MonitorTasks_routine = StartCoroutine(MonitorTasks());
        }

        protected virtual void SetObjectTypes()
        {
            // Cleared first so calling this again does not duplicate entries.
            mySmartObjectTypes.Clear();
            mySmartObjectTypes.Add(typeof(GateAgentDesk));
            mySmartObjectTypes.Add(typeof(TicketingDesk));
        }

        protected override void FireWorker()
        {
            // Runs as a coroutine because leaving has to wait until any running task is over.
            StartCoroutine(BreakTheBadNews());
        }

        /// <summary>
        /// Releases the post, then waits each frame while the state is Task; only once the task is
        /// done is the state overwritten with LeaveAirport.
        /// </summary>
        IEnumerator BreakTheBadNews()
        {
            base.FireWorker();

            yield return StopWorking();

            // Let myself idle to see if there aren't anymore task queued for me.
            while (this.fsm.State == BaseAgent.State.Task)
            {
                yield return null;
            }
            // At this moment my task must not have been taken. Send me home.
            fsm.ChangeState(BaseAgent.State.LeaveAirport, StateTransition.Overwrite);
        }

        public override string Inspect(GameObject tab)
        {
            return base.Inspect(tab) + "\n监控:" + (MonitorTasks_routine == null ? string.Empty : "已启用");
        }
        /// <summary>
        /// Pairs a smart object with the WorkPriority it scored when evaluated; the stored priority
        /// is not refreshed later.
        /// </summary>
        [Serializable]
        public class ObjectRank
        {
            public SmartObject smartObject;
            public float priority;
        }

        /// <summary>
        /// Releases any current post, then retries every 4 to 6 game minutes until a candidate is
        /// found. StopWorking does not clear rank, so if rank is still set on entry the loop is
        /// skipped and the agent heads back to the same object.
        /// </summary>
        public virtual IEnumerator FindWork_Enter()
        {
            yield return StopWorking();
            while (rank == null)
            {
                ObjectRank bestRank;
                if ((bestRank = EvaluateWorkSortOrder()) == null)
                {
                    // Participate again in 4-6 min.
                    yield return Util.WaitForGameMinutes(UnityEngine.Random.Range(4f, 6f));
                    continue;
                }
                else
                {
                    // There's work!
                    rank = bestRank;
                    // Tells the object this agent is on its way, before the move starts.
                    rank.smartObject.Staff_OMW(this);
                }
            }
            // Finding work is done, time to move.
            fsm.ChangeState(BaseAgent.State.MoveToWork);
        }

        /// <summary>
        /// Walks in up to two legs: without a marker, first to the object's zone (if it has one)
        /// and then to a marker from its PlaceableObject, or to PseudoMarker when none is free;
        /// with a marker, straight to it. Any MoveTo returning false sends the agent back to
        /// FindWork.
        /// </summary>
        public virtual IEnumerator MoveToWork_Enter()
        {
            if (rank == null || rank.smartObject == null)
            {
                fsm.ChangeState(BaseAgent.State.FindWork);
                yield break;
            }
            rank.smartObject.Staff_OMW(this);
            if (marker == null)
            {
                var smartZone = rank.smartObject.GetZone();
                if (smartZone != null)
                {
                    if (mm.MoveTo(smartZone) == false)
                    {
                        // Unreachable.
                        fsm.ChangeState(BaseAgent.State.FindWork);
                        yield break;
                    }
                    while (!mm.isOnLocation)
                    {
                        yield return null;
                    }
                }
                // Been fired while I moved.
                if (isFired)
                {
                    yield break;
                }
                var placeableObject = rank.smartObject.GetComponent<PlaceableObject>();
                // GetMarker writes straight into the marker field; on arrival the callback turns
                // the agent to the marker's direction.
                if (placeableObject.GetMarker(this, out marker))
                {
                    if (mm.MoveTo(marker.marker.worldPosition(), () => { OnMovement(marker.marker.direction); }) == false)
                    {
                        // Ditto.
                        fsm.ChangeState(BaseAgent.State.FindWork);
                        yield break;
                    }
                }
                else
                {
                    if (debugger)
                    {
                        Debug.Log("无工作人员标记……");
                    }
                    Vector3 destination = rank.smartObject.PseudoMarker(this);
                    if (mm.MoveTo(destination) == false)
                    {
                        // Ditto.
                        fsm.ChangeState(BaseAgent.State.FindWork);
                        yield break;
                    }
                }
            }
            else
            {
                if (mm.MoveTo(marker.marker.worldPosition(), () => { OnMovement(marker.marker.direction); }) == false)
                {
                    // Ditto.
                    fsm.ChangeState(BaseAgent.State.FindWork);
                    yield break;
                }
            }
            // Waits for arrival on every path that did not bail out, so Work is entered only on
            // location.
            while (!mm.isOnLocation)
            {
                yield return null;
            }

            fsm.ChangeState(BaseAgent.State.Work);
        }

        /// <summary>
        /// With a task set, reports arrival and advances the task one step, then ends without the
        /// idle loop. Otherwise it reports arrival once and then re-scores every 4 to 10 game
        /// minutes; it leaves only when EvaluateWorkSortOrder finds an object scoring strictly
        /// above the current one.
        /// </summary>
        public virtual IEnumerator Work_Enter()
        {
            if (task != null)
            {
                rank.smartObject.Staff_Arrived(this);
                task.MoveNext();
                yield break;
            }
            if (rank == null || rank.smartObject == null)
            {
                fsm.ChangeState(BaseAgent.State.FindWork);
                yield break;
            }
            // This is done when I just arrived in my working spot, not when I'm idling in here.
            rank.smartObject.Staff_Arrived(this);
            while (true)
            {
                yield return Util.WaitForGameMinutes(UnityEngine.Random.Range(4f, 10f));
                ObjectRank bestRank;
                if ((bestRank = EvaluateWorkSortOrder()) != null)
                {
                    yield return StopWorking();

                    // There's work!
                    rank = bestRank;
                    rank.smartObject.Staff_OMW(this);
                    fsm.ChangeState(BaseAgent.State.MoveToWork);
                    yield break;
                }
                // Just waiting for work to arrive.
                if (marker == null && rank.smartObject.reservedStaff.IndexOf(this) == 0)
                {
                    // This happens when:
                    //   - Found work while still idling (no markers allocated)
                    // One agent at a time is done to avoid looking weird.
                    var placeableObject = rank.smartObject.GetComponent<PlaceableObject>();
                    if (placeableObject.GetMarker(this, out marker))
                    {
                        if (mm.MoveTo(marker.marker.worldPosition(), () => { OnMovement(marker.marker.direction); }) == false)
                        {
                            // Can't change state from here.
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Polling is stopped so no second task is reserved while this one runs. PauseWorking keeps
        /// rank, so the agent can return to the same object afterward.
        /// </summary>
        public virtual IEnumerator Task_Enter()
        {
            StopCoroutine(MonitorTasks_routine);
            yield return PauseWorking();
            task.Start();
        }

        /// <summary>
        /// Re-enter Idle when a task finishes.
        /// </summary>
        /// <returns></returns>
        public virtual IEnumerator Idle_Enter()
        {
            // Cleared first so Work_Enter and MonitorTasks see no task once this state is reached.
            task = null;
            if (isFired)
            {
                fsm.ChangeState(BaseAgent.State.LeaveAirport, StateTransition.Overwrite);
                yield break;
            }
            Task t;
            // A queued task is taken straight away, without going back to the desk in between.
            if (Game.current.tasks.ReserveJob(this, out t))
            {
                task = t;
                fsm.ChangeState(BaseAgent.State.Task, StateTransition.Overwrite, true);
                yield break;
            }
            //No new tasks are available.
            // Start task monitoring coroutine again.
            MonitorTasks_routine = StartCoroutine(MonitorTasks());
            // Attempt to continue my previous work.
            fsm.ChangeState(rank != null ? BaseAgent.State.MoveToWork : BaseAgent.State.FindWork);
        }

        /// <summary>
        /// Does nothing without a rank. Halts movement, releases the marker and tells the object
        /// the agent has left; rank itself is left for the caller to replace or keep.
        /// </summary>
        public IEnumerator StopWorking()
        {
            if (rank == null)
                yield break;
            mm.StopImmediate();

            if (marker != null && marker.marker != null)
            {
                marker.marker.Release();
                marker = null;
            }
            if (rank.smartObject != null)
            {
                rank.smartObject.Staff_Leave(this);
            }
        }

        /// <summary>
        /// Work is put on hold while tasks are going.
        /// </summary>
        /// <returns></returns>
        protected IEnumerator PauseWorking()
        {
            if (rank == null)
                yield break;

            mm.StopImmediate();

            if (marker != null)
            {
                marker.marker.Release();
                marker = null;
            }
            if (rank.smartObject != null)
            {
                rank.smartObject.Staff_TemporaryLeave(this);
            }
        }

        /// <summary>
        /// Monitors for tasks that might be potentially stuck in the queue.
        /// </summary>
        /// <returns></returns>
        protected IEnumerator MonitorTasks()
        {
            while (true)
            {
                yield return Util.WaitForGameMinutes(5);
                Task t;
                if (task == null && Game.current.tasks.ReserveJob(this, out t))
                {
                    task = t;
                    fsm.ChangeState(BaseAgent.State.Task, StateTransition.Overwrite, true);
                    yield break;
                }
            }
        }

        /// <summary>
        /// Runs through objectCaches to search if some Smart Object need workers.
        /// </summary>
        /// <returns></returns>
        ObjectRank EvaluateWorkSortOrder()
        {
            ObjectRank bestRank = null;

            // Weed through all smart objects to find some that fit me.
            foreach (SmartObject smartObject in ObjectCache.instance.smartObjects)
            {
                // Don't evaluate the smart object I'm already working on.
                if (rank != null && smartObject == rank.smartObject)
                    continue;
                if (smartObject.placeableObject != null && smartObject.placeableObject.constructionState == PlaceableObject.ConstructionState.Finished)
                {
                    foreach (Type smartObjectType in this.mySmartObjectTypes)
                    {
                        if (smartObject.GetComponent(smartObjectType) != null)
                        {
                            if (bestRank == null || smartObject.WorkPriority(this) > bestRank.priority)
                            {
                                bestRank = new ObjectRank() { smartObject = smartObject, priority = smartObject.WorkPriority(this) };
                            }
                        }
                    }
                }
            }
            if (rank != null && rank.smartObject != null && bestRank != null && rank.smartObject.WorkPriority(this) >= bestRank.priority)
            {
                return null;
            }
            return bestRank;
        }

        /// <summary>
        /// Save carrier for GetData and ReturnData, adding the staff fields to the base agent data.
        /// </summary>
        protected class StaffAgentData : BaseAgent.BaseAgentData
        {
            public ObjectRank rank;
            public MarkerContainer marker;
            public Task task;
        }
    }




}
