/*
 * Works through a queue of garbage zones with the help of one pooled laborer. For each zone that
 * is in use, the truck drives there and has the laborer carry one load at a time, from dumpsters
 * or loose bags, back to the truck. When the queue is empty it drives to a despawn node and
 * returns itself to the pool. Each state coroutine ends by picking the next state through fsm. The
 * cycle TransferBags, then EmptyGarbageBin or GetBags, then ReturnToHome repeats until the zone
 * yields nothing more. The fields zone, dumpster, bag, carriedBag and agent carry the work between
 * states, and zones shrinks as each zone is taken.
 */
using System.Collections;
using System.Collections.Generic;
using CooperativeAstar;
using UnityEngine;

namespace Agent
{
public class GarbageTruck : Vehicle  {

    public List<GarbageZone> zones;
    private GarbageZone zone;
    private List<Dumpster> dumpsters = new List<Dumpster>();
    private List<TrashBag> bags = new List<TrashBag>();
    private Dumpster dumpster;
    private TrashBag bag;
    private BaseAgent agent;
    private Prefab carriedBag;
    /// <summary>
    /// Counts zones dropped because no route reached them. A nonzero count asks for another truck
    /// when this one leaves.
    /// </summary>
    private int nSkippedZones;
    public int nRespawns;
	protected class GarbageTruckAgentData : Agent.Vehicle.VehicleAgentData
    {
	    public List<GarbageZone> zones;
	    public GarbageZone zone;
	    public Dumpster dumpster;
	    public TrashBag bag;
	    public BaseAgent agent;
	    public Prefab carriedBag;
	    public int nSkippedZones;
	    public int nRespawns;
    }
    /// <summary>
    /// The scratch lists dumpsters and bags are not saved, because TransferBags_Enter rebuilds them
    /// on entry.
    /// </summary>
    public override object GetData(object obj=null)
    {
	    GarbageTruckAgentData data = obj == null ? new GarbageTruckAgentData() : obj as GarbageTruckAgentData;
	    data = base.GetData(data) as GarbageTruckAgentData;
	    data.zones = zones;
	    data.zone = zone;
	    data.dumpster = dumpster;
	    data.bag = bag;
	    data.agent = agent;
	    data.carriedBag = carriedBag;
	    data.nSkippedZones = nSkippedZones;
	    data.nRespawns = nRespawns;

	    return data;
    }
    public override void ReturnData(object obj)
    {
	    base.ReturnData(obj);
	    GarbageTruckAgentData data = obj as GarbageTruckAgentData;
	    zones = data.zones;
	    zone = data.zone;
	    dumpster = data.dumpster;
	    bag = data.bag;
	    agent = data.agent;
	    carriedBag = data.carriedBag;
	    nSkippedZones = data.nSkippedZones;
	    nRespawns = data.nRespawns;
    }
    protected override void Awake() {
	    base.Awake();
        initialState = State.Idle;
    }

    protected override IEnumerator Idle_Enter()
    {
	    // Waits one frame before choosing a zone.
	    yield return null;
	    // Zones are taken from the front and removed, so each is tried only once. Zones with nUsed
	    // of zero are dropped without a visit.
	    while (zones.Count > 0)
	    {
		    zone = zones[0];
		    zones.RemoveAt(0);
		    if (zone.nUsed > 0)
		    {
			    fsm.ChangeState(State.MoveToZone);
			    yield break;
		    }
	    }
	    fsm.ChangeState(State.Leaving);
    }

    protected override IEnumerator MoveToZone_Enter()
    {
	    if (!vm.DriveTo(Util.NearestDriveablePosition(transform.position, zone)))
	    {
		    //exclude zone, if no route.
		    nSkippedZones++;
		    fsm.ChangeState(State.Idle);
		    yield break;
	    }
	    while (!vm.isOnLocation) yield return null;
	    // The laborer is fetched once and kept across zones until Leaving disposes it.
	    if (agent == null)
	    {
		    var go = ObjectPool.current.Fetch("Staff/Laborer");
		    agent = go.GetComponent<BaseAgent>();
		    agent.transform.position = transform.position;
		    // State None keeps the laborer's own state machine out of the way while this truck
		    // directs it.
		    agent.initialState = State.None;
		    yield return Util.WaitForGameMinutes(1);
	    }
	    fsm.ChangeState(State.TransferBags);
    }
    protected IEnumerator TransferBags_Enter()
    {
	    dumpsters.Clear();
        bags.Clear();
	    // The zone is rescanned on every entry, so each pass sees it as it stands after the
	    // previous load.
	    zone.FindMembers(ref dumpsters, ref bags);
	    while (dumpsters.Count > 0)
	    {
		    dumpster = dumpsters[0];
		    dumpsters.RemoveAt(0);
		    if (dumpster.nUsed > 0)
		    {
			    fsm.ChangeState(State.EmptyGarbageBin);
			    yield break;
		    }
	    }
	    // Loose bags are handled only after no dumpster in the zone has nUsed above zero.
	    if (bags.Count > 0)
	    {
		    bag = bags[0];
		    bags.RemoveAt(0);
		    fsm.ChangeState(State.GetBags);
		    yield break;
	    }
	    fsm.ChangeState(State.Idle);
    }

    protected IEnumerator EmptyGarbageBin_Enter()
    {
	    agent.mm.MoveTo(dumpster.transform.position);
	    while (!agent.mm.isOnLocation) yield return null;
	    dumpster.Empty();
	    var tbag =
		    ObjectPool.current.Fetch<TrashBag>("无可放置位/垃圾袋",
			    true,
			    delegate(TrashBag b) {
				    // Marks the new bag busy inside the fetch callback, before the laborer grabs
				    // it.
				    b.busy = true;
			    });
	    agent.GrabObject(carriedBag = tbag.GetComponent<Prefab>());
	    fsm.ChangeState(State.ReturnToHome);
    }

    protected IEnumerator GetBags_Enter()
    {
	    agent.mm.MoveTo(bag.transform.position);
	    while (!agent.mm.isOnLocation) yield return null;
	    bag.busy = true;
	    agent.GrabObject(carriedBag = bag.GetComponent<Prefab>());
	    fsm.ChangeState(State.ReturnToHome);
    }
    protected IEnumerator ReturnToHome_Enter()
    {
	    agent.mm.MoveTo(transform.position);
	    while (!agent.mm.isOnLocation) yield return null;
	    if (carriedBag != null)
	    {
		    agent.DropObject(carriedBag);
		    // The carried bag goes back to the pool at the truck, whether it came from a dumpster
		    // or from the ground.
		    ObjectPool.current.Dispose(carriedBag.gameObject);
	    }
	    bag = null;
	    dumpster = null;
	    carriedBag = null;
	    fsm.ChangeState(State.TransferBags);
    }

    protected override IEnumerator Leaving_Enter()
    {
	    if (agent != null)
	    {
		    ObjectPool.current.Dispose(agent.gameObject);
		    agent = null;
	    }
	    // DriveTo is retried every ten game minutes until a route to a despawn node exists.
	    while (
		    !vm.DriveTo(Spawner.instance.DespawnNodes))
	    {
		    	ShowThoughtBubble("stuck 216");
			    yield return Util.WaitForGameMinutes(10);
	    }
	    while (!vm.isOnLocation) yield return null;
	    ObjectPool.current.Dispose(gameObject);
	    // ++nRespawns passes the incremented count, so the first follow-up request gets 1.
	    if (nSkippedZones > 0) GarbageZone.CheckSpawnTruck(++nRespawns);
    }

    public override void InspectActivate(GameObject tab)
    {
	    base.InspectActivate(tab);
	    tab.GetComponent<UITab>().AddButton("LEAVE!",
		    delegate {
			    if (agent != null) ObjectPool.current.Dispose(agent.gameObject);
			    agent = null;
			    // Overwrite forces Leaving even in the middle of a transition. The laborer is
			    // already cleared, so Leaving_Enter skips its own disposal.
			    fsm.ChangeState(
				    State.Leaving,
				    MonsterLove.StateMachine.StateTransition.Overwrite);
		    });
    }
}
}
