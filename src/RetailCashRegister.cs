/*
 * Cafe cash register that passengers queue at but never choose directly. When a passenger reaches
 * the ready state, it puts a high-priority order task on the retail worker queue, and it withdraws
 * that task when the passenger leaves. A passenger left waiting too long gets frustrated and less
 * hungry to come back. Income builds up in money_owed until RunHourly moves it into the game
 * balance, or until the register is destroyed. It is functional only in a working cafe zone with
 * an assigned kitchen that can make food; that link comes through the assignment interface and is
 * restored on load through the assignment graph.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;


public class RetailCashRegister : SmartObject, IAssignable, IJsonSaveable {
	public int NEXT_ORDER_NUMBER = 0;
	/// <summary>
	/// Task for taking food orders, retail staff will be auto-assigned when this task is live
	/// </summary>
	Task current_order_task = null;
	[System.NonSerialized] public KitchenZone Kitchen;

	[HideInInspector]
	public double money_owed = 0;
	/// <summary>
	/// Adds up every register's pending income and resets each one, then books a single change. For
	/// example, 12.5 and 7.5 become one +20 entry. A total of zero or less books nothing.
	/// </summary>
	public static void RunHourly() {
		double rev = 0;
		foreach (var cash_register in FindObjectsOfType<RetailCashRegister>()) {
			rev += cash_register.money_owed;
			cash_register.money_owed = 0;
		}
		if (rev > 0) {
			Game.current._money.ChangeBalance(rev, "Retail Food Income");
		}
	}

	/// <summary>
	/// Recomputed every 30 seconds by _CalcQueueLimits, which starts once construction is complete.
	/// </summary>
	[System.NonSerialized] public float maxSubjects = Mathf.Infinity;

	public override void OnConstructionComplete() {
		base.OnConstructionComplete();
		InvokeRepeating("_CalcQueueLimits", 0f, 30f);
	}

	/// <summary>
	/// In a zone, the limit is the number of objects named exactly "Cafe Chair", so a zone without
	/// chairs gives 0. With no zone, the limit stays infinite.
	/// </summary>
	void _CalcQueueLimits() {
		maxSubjects = Mathf.Infinity; //default inf
		var zone = GetZone();
		if (zone != null) {
			maxSubjects = 0;
			foreach (var go in zone.AllGameObjects()) {
				if (go.name == "Cafe Chair") maxSubjects++;
			}
		}
	}

	protected override void OnDestroy() {
		base.OnDestroy();
		// Skips crediting pending income while the game is quitting.
		if (Game.isQuitting) return;
		Game.current._money.ChangeBalance(money_owed, "Destroyed Cash Register - Pending Income");
	}
	#region Assignable Interface
	/// <summary>
	/// Removing any kitchen assignment clears Kitchen, whichever kitchen it was. Other assignable
	/// types are ignored.
	/// </summary>
	public void OnAssignment(IAssignable other, bool created) {
		if (!created) {
			if (other is KitchenZone) Kitchen = null;
		} else {
			if (other is KitchenZone) Kitchen = other as KitchenZone;
		}
	}
	public List<System.Type> AssignableTo() {
		List<System.Type> returnme = new List<System.Type>();
		returnme.Add(typeof(SmartQueueGeometry));
		returnme.Add(typeof(KitchenZone));
		return returnme;
	}
	#endregion
	#region Save/Load
	protected class RetailCashRegisterData : SmartObject.SmartObjectData {
		public int NEXT_ORDER_NUMBER;
		public KitchenZone Kitchen;
		public Task current_order_task;
		public double money_owed;
	}
	#endregion
	#region IJsonSaveable implementation
	public string Name { get { return "收银机"; } }
	public object GetData(object obj = null) {
		RetailCashRegisterData data;
		if (obj == null) data = new RetailCashRegisterData();
		else data = obj as RetailCashRegisterData;
		// The base fills the shared SmartObject fields first, then this method adds the register's
		// own fields.
		data = base.GetData(data) as RetailCashRegisterData; // call smartobject version (also calls anything else up the chain)
		data.NEXT_ORDER_NUMBER = NEXT_ORDER_NUMBER;
		data.current_order_task = current_order_task;
		data.money_owed = money_owed;
		data.Kitchen = Kitchen;
		return data;
	}
	public void ReturnData(object obj) {
		base.ReturnData(obj); // call smartobject version (also calls anything else up the chain)
		var data = obj as RetailCashRegisterData;
		NEXT_ORDER_NUMBER = data.NEXT_ORDER_NUMBER;
		current_order_task = data.current_order_task;
		money_owed = data.money_owed;
		// Instead of setting Kitchen directly, the kitchen link is rebuilt through the assignment
		// graph.
		if (data.Kitchen != null) Game.current.assignments.AddRemoveEdge(this, data.Kitchen);
	}
	#endregion
	#region SmartObject overrides
	public override bool IsFunctional(bool realtime = false) {
		if (!realtime && FunctionalErrors != null) return FunctionalErrors.Count == 0;
		base.IsFunctional(realtime);
		Zone z = GetZone();
		if (z == null || z.type != Zone.ZoneType.Cafe || !z.MeetsRequirements()) {
			FunctionalErrors.Add("必须在可运行的咖啡区");
		}
		if (Kitchen == null) {
			FunctionalErrors.Add("必须分配至厨房区");
		}
		// A null kitchen adds both this error and the one above, so an unassigned register shows
		// two messages.
		if (Kitchen == null || (Kitchen != null && FoodManager.instance.FoodCapabilities(Kitchen).Count == 0)) {
			FunctionalErrors.Add("厨房必须能够提供食物");
		}
		return FunctionalErrors.Count == 0;
	}
	public override bool IsAvailable(Agent.Passenger agent) {
		// Never available to passengers.
		return false;
	}
	#endregion
	#region Needs/effects
	public override System.Collections.Generic.Dictionary<System.Type, float> Effects(Agent.BaseAgent agent) {
		base.Effects(agent);
		// The hunger effect is offered only while the cached functional check passes.
		if (IsFunctional()) effects[typeof(Needs.Hunger)] = -0.2f;
		return effects;
	}
	#endregion
	#region Smart Callbacks
	protected override void Ready_Enter(Agent.Passenger cur) {
		base.Ready_Enter(cur);
		// A new order task is made for each ready passenger and queued at priority 1000.
		current_order_task = new RetailTakeOrderTask(cur, this);
		Game.current.tasks.Enqueue(Task.QueueType.RetailWorker, current_order_task, 1000); // very high priority
	}

	protected override void Ready_Exit(Agent.Passenger agent) {
		base.Ready_Exit(agent);
		// The task is withdrawn whether or not a worker has taken it, and the reference is
		// dropped.
		Game.current.tasks.Remove(current_order_task);
		current_order_task = null;
	}

	protected override bool Ready_FixedUpdate(Agent.Passenger cur) {
		base.Ready_FixedUpdate(cur);
		// The check fires only while no worker has started the order and the wait is over 420. It
		// then adds 0.25 frustration, sets hunger inhibition to 0.7, and returns true.
		if (current_order_task != null && !current_order_task.isStarted && t_start[cur] > 420f) {
			cur.ShowThoughtBubble("no staff?");
			cur.needs.Find<Needs.Frustration>().Increment(0.25f);
			cur.needs.Find<Needs.Hunger>().inhibition = .7f;
			return true;
		}
		return false;
	}
	#endregion
	#region Inspector
	public override string Inspect(GameObject tab) {
		if (Kitchen != null) {
			return "Next Order Number: " + NEXT_ORDER_NUMBER
				+ "\nPending Income: " + money_owed.ToString("C")
				+ "\nmaxSubjects: " + maxSubjects
				+ "\nMenu:\n" + FoodManager.instance.FoodCapabilities(Kitchen).Join(e => " - " + e.ToString(), "\n");
		} else {
			return base.ToString();
		}
	}
	public override void InspectActivate(GameObject tab) {
		// The debug button exists only in development builds.
		if (Debug.isDebugBuild) tab.GetComponent<UITab>().AddButton("+= $10", delegate () { money_owed += 10; });
        base.InspectActivate(tab);
	}
	#endregion
	GameObject IAssignable.gameObject {
		get {
			return base.gameObject;
		}
	}

} // RetailCashRegister
