/*
 * Runs a laborer agent that only takes supply-truck unloading work. Idle scans the Workman queue
 * for an UnloadSupplyTruck whose ValidateAgent accepts this laborer, which for a laborer means the
 * task names the laborer's own truck. A match is removed from the queue, bound and reserved, then
 * started as the laborer enters the Task state; otherwise the laborer goes to None. The task and
 * truck are saved through LaborerAgentData and cleared when pooled.
 */
using System.Collections;
using System.Collections.Generic;

using ca.belsanor.Collections;

namespace Agent
{
    public class Laborer : BaseAgent
    {
        protected class LaborerAgentData : BaseAgentData
        {
            public Task task;
            public Vehicle truck;
        }
        public override object GetData(object obj = null)
        {
            LaborerAgentData data;
            if (obj == null)
            {
                data = new LaborerAgentData();
            }
            else
            {
                data = obj as LaborerAgentData;
            }

            data = base.GetData(data) as LaborerAgentData;
            data.task = this.task;
            data.truck = this.truck;

            return data;
        }

        public override void ReturnData(object obj)
        {
            base.ReturnData(obj);

            var data = obj as LaborerAgentData;
            this.truck = data.truck;
            this.task = data.task;
        }

        public override void OnPool()
        {
            base.OnPool();

            // Cleared on pooling so a reused laborer keeps no previous truck or task.
            task = null;
            truck = null;
        }

        public Task task;
        public Vehicle truck;

        protected virtual void Awake()
        {
            base.Awake();
            // Starts in None rather than Idle, so a laborer only looks for work after being
            // switched to Idle.
            initialState = State.None;
            mm.canWalkThroughWalls = true;
        }

        IEnumerator Idle_Enter()
        {
            if (FindTask())
            {
                task.Start();
                fsm.ChangeState(State.Task);
            }
            else
            {
                fsm.ChangeState(State.None);
            }
            yield break;
        }
        bool FindTask()
        {
            task = null;
            // Returns at the first match, so the foreach never advances after Remove changes the
            // queue during enumeration.
            foreach (PriorityValuePair<Task> pair in Game.current.tasks.queues[Task.QueueType.Workman])
            {
                if (pair.Value is UnloadSupplyTruck && pair.Value.ValidateAgent(this))
                {
                    Game.current.tasks.queues[Task.QueueType.Workman].Remove(pair);
                    task = pair.Value;
                    task.agent = this;
                    task.isReserved = true;
                    return true;
                }
            }
            return false;
        }
    }
}
