/*
 * Boarding desk tied to one aircraft gate through assignment. It reports itself non-functional
 * without a gate, admits only passengers whose flight uses that gate and whose aircraft reserved
 * it, opens entry once the docked aircraft is ready and its boarding countdown is 0, and doubles
 * its staff priority during boarding so staff rank it higher. Staffed passengers who have been at
 * the desk over 1 second get a DespawnTask to the gate's passenger entry.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class GateAgentDesk : SmartObject, IAssignable, IJsonSaveable
{
    public AircraftGate gate;
    public List<Zone> securedBy = new List<Zone>();

    public override int currentEnterLockDuration
    {
        get
        {
            return 90;
        }
    }

    public override string Inspect(GameObject tab)
    {
        return "已分配登机口：" + (gate == null ? string.Empty : gate.name) + "\n" + base.Inspect(tab);
    }

    public override int WorkPriority(Agent.Staff staff)
    {
        // Doubles only while boarding is due and not finished: a base score of 3 becomes 6.
        if (gate != null && gate.dockedBy != null)
        {
            // Boarding starting.
            if (gate.dockedBy.ReadyForBoarding && gate.dockedBy.BoardingStartsIn == 0 && gate.dockedBy.Boarded == false)
                return base.WorkPriority(staff) * 2;
        }
        return base.WorkPriority(staff);
    }

    /// <summary>
    /// Empty override, so the base behavior for staff work time does not run for this desk.
    /// </summary>
    public override void Staff_Working(Agent.Staff staff, float seconds)
    {
    }

    public string Name
    {
        get
        {
            return "登机口服务台";
        }
    }

    /// <summary>
    /// Declared with new, yet still used through IJsonSaveable because the class re-lists that
    /// interface; it adds the gate to the base data.
    /// </summary>
    public new object GetData(object obj = null)
    {
        GateAgentDeskData data;
        if (obj == null)
            data = new GateAgentDeskData();
        else
            data = obj as GateAgentDeskData;
        data = base.GetData(data) as GateAgentDeskData;
        data.gate = gate;
        return data;
    }

    public new void ReturnData(object obj)
    {
        base.ReturnData(obj);

        GateAgentDeskData data = obj as GateAgentDeskData;
        gate = data.gate;

    }

    public void OnAssignment(IAssignable other, bool created)
    {

        // Only gate assignments matter here; a SmartQueueGeometry assignment leaves gate
        // unchanged.
        if (other is AircraftGate)
        {
            if (created)
            {
                gate = other as AircraftGate;
            }
            else
            {
                gate = null;
            }
        }
    }

    public List<Type> AssignableTo()
    {
        var types = new List<Type>();
        types.Add(typeof(SmartQueueGeometry));
        types.Add(typeof(AircraftGate));
        return types;
    }

    public override bool IsFunctional(bool realtime = false)
    {
        // Without realtime, the stored error list is used as is.
        if (!realtime && FunctionalErrors != null)
        {
            return FunctionalErrors.Count == 0;
        }
        // The base result is ignored; its errors are read from FunctionalErrors after the gate
        // rule is added.
        base.IsFunctional(realtime);
        if (gate == null)
        {
            FunctionalErrors.Add("需要分配一飞机登机口。");
        }
        return FunctionalErrors.Count == 0;
    }

    public override Dictionary<Type, float> Effects(Agent.BaseAgent agent)
    {
        base.Effects(agent);
        // Marks the desk as reducing the BoardFlight need.
        effects[typeof(Needs.BoardFlight)] = -1f;
        return effects;
    }

    public override bool IsAvailable(Agent.Passenger agent)
    {
        if (!base.IsAvailable(agent))
            return false;
        if (gate == null)
            return false;
        // Needs a flight whose gate is this gate, reserved by that flight's non-null aircraft;
        // passengers without a flight are refused.
        if (agent.flight != null)
            return gate == agent.flight.gate && gate.reservedBy == agent.flight.aircraft && agent.flight.aircraft != null;
       
        return false;
    }

    protected override bool CanCurrentEnter()
    {
        if (gate != null && gate.dockedBy != null && gate.dockedBy.BoardingStartsIn == 0 && gate.dockedBy.ReadyForBoarding)
            return true;
        return false;
    }

    protected override bool Ready_FixedUpdate(Agent.Passenger cur)
    {
        base.Ready_FixedUpdate(cur);
        // Passengers with no flight are also unsubscribed; departing ones return true untouched.
        if (cur == null || cur.flight == null || cur.flight.Departing)
        {
            if (!ReferenceEquals(cur, null) && cur.flight == null)
            {
                Unsubscribe(cur);
            }
            return true;
        }
        // Once staffed and the passenger has waited over 1 second at the desk, counts the scan and
        // queues the walk to the gate entry.
        if (IsStaffed() && t_start[cur] > 1f)
        {
            cur.flight.nDepartingScanned++;
            cur.tr.Add(new DespawnTask(cur, cur.flight.gate.paxEntryPosition, 1));
            return true;
        }
        return false;
    }

    GameObject IAssignable.gameObject
    {
        get
        {
            return this.gameObject;
        }
    }

    protected class GateAgentDeskData : SmartObject.SmartObjectData
    {
        public AircraftGate gate;
    }
}
