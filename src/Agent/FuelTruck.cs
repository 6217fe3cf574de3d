/*
 * Runs a fuel truck in one of two roles chosen at spawn. A delivery truck carries fuel into a
 * FuelTank and then despawns. A hangar truck reserves refuelling jobs, loads fuel at a tank and
 * pumps it into an aircraft at its gate. Each state coroutine waits on vm.isOnLocation, pumps
 * through FuelTank.Transfer, then hands control on through fsm or the shared task. GetData and
 * ReturnData copy the fuel fields into and out of a FuelTruckAgentData so the truck can be saved
 * and restored.
 */
using System.Collections;
using CooperativeAstar;
using UnityEngine;

namespace Agent
{
public class FuelTruck : Agent.Vehicle, IFuelContainer, IJsonSaveable {
    public float FuelLevel { get { return m_FuelLevel; } set { m_FuelLevel = value; } }
    public FuelTank tank;
    public Aircraft aircraft;
	private float m_FuelLevel;
    public float requiredFuel;
	public bool isDelivery;
	protected class FuelTruckAgentData : Agent.Vehicle.VehicleAgentData
    {
	    public FuelTank tank;
	    public Aircraft aircraft;
	    public float m_FuelLevel;
	    public float requiredFuel;
	    public bool isDelivery;
    }
    public override void OnSpawn()
    {
	    // Delivery trucks start directly in InboundDropoff. Other trucks start Idle and may route
	    // over road links in both directions.
	    initialState = isDelivery ? State.InboundDropoff : State.Idle;
	    if (!isDelivery) vm.neighborType = Cell2D.NeighborType.All;
	    base.OnSpawn();
    }
    public override void OnPool() {
	    base.OnPool();
	    tank = null;
	    aircraft = null;
	    m_FuelLevel = 0;
	    requiredFuel = 0;
	    isDelivery = false;
    }
    public override object GetData(object obj=null)
    {
	    // Reuses a data object when the caller supplies one, and passes it to the base so the base
	    // fills its own fields into the same instance before the fuel fields are added.
	    FuelTruckAgentData data = obj == null ? new FuelTruckAgentData() : obj as FuelTruckAgentData;
	    data = base.GetData(data) as FuelTruckAgentData;
	    data.tank = tank;
	    data.aircraft = aircraft;
	    data.m_FuelLevel = m_FuelLevel;
	    data.requiredFuel = requiredFuel;
	    data.isDelivery = isDelivery;
	    return data;
    }
    public override void ReturnData(object obj)
    {
	    base.ReturnData(obj);
	    FuelTruckAgentData data = obj as FuelTruckAgentData;
	    tank = data.tank;
	    aircraft = data.aircraft;
	    m_FuelLevel = data.m_FuelLevel;
	    requiredFuel = data.requiredFuel;
	    isDelivery = data.isDelivery;
    }

    public void increment(float amount)
    {
	    m_FuelLevel += amount;
    }

    public void decrement(float amount)
    {
	    m_FuelLevel -= amount;
    }
    public void fuel_transfer_done() {}
	public override string Inspect(GameObject tab) {
    	// The percentage is measured against requiredFuel rather than a capacity: 750 gal against
    	// 1000 required shows "75".
    	string s = "状态：" + fsm.State.ToString() + "\n容量:" + ((m_FuelLevel / requiredFuel) * 100).ToString("00") + "% (" + m_FuelLevel.ToString("N") + "gal)";
		if(isDelivery) return s;
    	return s + "\n飞机就绪:" + isAirplaneReady();
    }
	protected override void Awake()
	{
		base.Awake();
		tasks = Game.current.tasks;
	}
	protected override IEnumerator InboundDropoff_Enter()
	{
		vm.DriveTo(Util.NearestDriveablePosition(transform.position, tank.transform.position));
		while (!vm.isOnLocation) yield return null;
		// The truck is the source here, so the tank gains up to requiredFuel, and the tank side of
		// Transfer clears its scheduledRefuel flag.
		yield return FuelTank.Transfer(this, tank, requiredFuel);
		// Disposal runs in the arrival callback, so the truck returns to the pool only after
		// reaching the despawn point.
		vm.DriveTo(Spawner.instance.DespawnPoint, () => ObjectPool.current.Dispose(gameObject));
	}

	public void Idle_Update()
	{
		if (isDelivery)
		{
			fsm.ChangeState(State.InboundDropoff);
			return;
		}
        // && binds tighter than ||, so an unfinished initial task is resumed without calling
        // ReserveJob. Only otherwise does ReserveJob try to fill task.
        if (hasInitialTask && task != null && !task.isDone || tasks.ReserveJob(this, out task)) {
            hasInitialTask = false;
            requiredFuel = aircraft.RequiredFuelAmount;
            task.Start();
            return;
        }
		// No job is available, so the truck heads back to its hangar.
		fsm.ChangeState(State.ReturnToHome, true);
	}
	protected override IEnumerator Pickup_Enter()
	{
		// With no tank assigned, the task fails after a five game-minute wait.
		if (tank == null)
		{
			yield return Util.WaitForGameMinutes(5);
			task.Fail();
			yield break;
		}
		Vector2 position = Util.NearestDriveablePosition(transform.position, tank.transform.position);
		vm.DriveTo(position);
		while (!vm.isOnLocation) yield return null; 
		yield return FuelTank.Transfer(tank, this, requiredFuel);
		task.MoveNext();
	}

	protected override IEnumerator Dropoff_Enter()
	{
		vm.DriveTo(Util.NearestDriveablePosition(transform.position, aircraft.flight.gate.transform.position));
		while (!vm.isOnLocation) yield return null; 
		// Pumping starts only once the aircraft holds the gate reservation.
		while (!isAirplaneReady())
		{
			if (aircraft.flight.Departing) task.Fail();
			yield return null;
		}
		// All the fuel carried is pumped, not aircraft.RequiredFuelAmount.
		yield return FuelTank.Transfer(this, aircraft, FuelLevel);
		aircraft.Refueled = true;
		task.MoveNext();
	}
	public IEnumerator ReturnToHome_Enter()
	{
		var hv = GetComponent<HangarVehicle>();
		// On arrival HangarVehicle.OnHome starts the park move, which sets fsm to None.
		vm.DriveTo(Util.NearestDriveablePosition(transform.position, hv.m_hangar.transform.position), delegate
		{
			hv.OnHome();
		});
		yield break;
	}

	private bool isAirplaneReady()
	{
		return aircraft.flight.gate.reservedBy == aircraft;
	}

	GameObject IFuelContainer.gameObject => gameObject;
}
}
