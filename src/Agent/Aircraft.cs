/*
 * Runs one aircraft through its whole visit as a chain of state-machine coroutines: approach and
 * landing, taxi to the gate, docking and turnaround, pushback, taxi to the runway, runway
 * reservation, takeoff, then return to the object pool. Each *_Enter coroutine does its step and
 * calls fsm.ChangeState to hand over to the next. SetupFlightParams supplies the runway geometry
 * (spawn, despawn, start and end points) that the landing and takeoff states share. Turnaround
 * progress is kept as bit flags in status, and ReadyLeaveGate combines these flags with passenger
 * counts and active tasks to decide departure. GetData/ReturnData copy this state for save and
 * restore, and OnPool resets it for reuse.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Assertions;
using RotaryHeart.Lib.SerializableDictionary;
using CooperativeAstar;
using Vectrosity;
using DG.Tweening;

namespace Agent
{
	public class Aircraft : Vehicle, IFuelContainer
	{
		/// <summary>
		/// Bit flags combined in the int status field, each a distinct power of two so several can
		/// be set at once. BaggageUnloading and BaggageLoading mark that luggage tasks were already
		/// queued, which keeps them from being queued twice.
		/// </summary>
		public enum Status
		{
			Deplaned = 1 << 0,
			Boarded                 = 1 << 1,
			BaggageUnloaded         = 1 << 2,
			BaggageLoadedOutdoors   = 1 << 3,
			BaggageLoadedIndoors    = 1 << 4,
			Refueled                = 1 << 5,
			BaggageUnloading        = 1 << 6,
			BaggageLoading          = 1 << 7,
		}

		static bool DEBUG_SHOW_BOARDING;

		/// <summary>
		/// Minutes past flight.departureTime after which ReadyLeaveGate stops requiring the
		/// turnaround flags; Inspect shows the overrun against this value.
		/// </summary>
		[System.NonSerialized]
		[Space(10)]
		[Header("Main Aircraft Settings")]
		public int DepartureGrace = 60;
		
		public AircraftGate.GateSize MinGateSize;
		public string SpriteNamePrefix;
		public float FuelCapacity = 20000f;
		/// <summary>
		/// Fuel burned per game second while enginesRunning is true (see Tick).
		/// </summary>
		public float FuelConsumption = 1f;

		public static float SPEED_AIR = 30f;
		public static float SPEED_APPROACH = 12f;
		/// <summary>
		/// Assigned as the movement speed when taxiing to the gate.
		/// </summary>
		public static float SPEED_TAXI = 4f;
		
		/// <summary>
		/// Snapshot used by GetData/ReturnData. Lists and arrays are stored as references, so the
		/// snapshot shares path, enqueuedTasks and tween_points with the live aircraft.
		/// </summary>
		protected class AircraftAgentData : Vehicle.VehicleAgentData {
			public int status;
			public Flight flight;
			public double runwayPriority;
			public Vector2 parkingPosition;
			public Vector2 runwayEndpoint, runwayStartpoint;
			public List<Vector2> path;
			public float BoardingDuration;
			public bool enginesRunning;
			public float m_FuelLevel;
			public BaseAgent.State unable_NextState;
			public float unable_Delay;
    		public List<Task> enqueuedTasks;
			public bool finalApproachTriggered;
			public bool releasedRunway;
			public float tween_i;
			public Vector3[] tween_points;
		}
		
		/// <summary>
		/// Bitwise OR of Status values; cleared to 0 in OnPool.
		/// </summary>
		public int status;

		[NonSerialized]
		public Flight flight;
		
		[NonSerialized]
		public double runwayPriority;

		[NonSerialized]
		public float BoardingDuration;

		[NonSerialized]
		public Vector2 parkingPosition;

		[NonSerialized]
		public Vector2 finalApproachPoint, runwayEndpoint, runwayStartpoint;

		List<Vector2> path;

		public Vector2 MinRunwaySize = new Vector2(5, 30);
		public List<NCKey> runwayExclusiveLock = new List<NCKey>();
		/// <summary>
		/// Fuel burns only while true; DockAtGate_Enter clears it after docking and LeaveGate_Enter
		/// sets it after undocking. DockAtGate_Enter also uses it to skip docking when entered
		/// again with engines off.
		/// </summary>
		bool enginesRunning = true;
		float m_FuelLevel = 20000f;
		/// <summary>
		/// Tasks this aircraft put into Game.current.tasks. They are removed from that global queue
		/// when leaving the gate, and unstarted ones are removed again in OnPool.
		/// </summary>
		List<Task> enqueuedTasks = new List<Task>();
		bool pax_highlighted = false;
		/// <summary>
		/// Read by Unable_Enter: it waits unable_Delay game minutes, then switches to
		/// unable_NextState.
		/// </summary>
		BaseAgent.State unable_NextState;
		float unable_Delay;
		/// <summary>
		/// Guards runway release so Release is called at most once per runway use.
		/// ReserveRunway_Enter resets it after a new reservation.
		/// </summary>
		bool finalApproachTriggered = false;
		bool releasedRunway = false;

		/// <summary>
		/// Docking spline control points and progress from 0 to 1. They are kept in the saved data
		/// so WaitForGate_Enter can resume partway along the path.
		/// </summary>
		Vector3[] tween_points;
		float tween_i = 0f;

		/// <summary>
		/// Points 400 units beyond the runway midpoint along its axis. A zero value means not yet
		/// computed, which makes Landing, ReserveRunway and Takeoff call SetupFlightParams.
		/// </summary>
		Vector2 spawn;
		Vector2 despawn;

		public override string Hover_Heading()
		{
			return flight.flightSchema.name;
		}

		public override string Hover_SubHeading()
		{
			return name;
		}

		/// <summary>
		/// Before boarding opens, shows the minutes until it starts. Afterwards it shows boarded
		/// versus departing counts, plus the minutes left unless the flight is already departing.
		/// The desk queue count is always shown. Once boarding has started, passengers scanned but
		/// not yet aboard (nDepartingScanned - currentCapacity) are also shown.
		/// </summary>
		public override string Hover_OtherText()
		{
            string str = string.Empty;
            if (BoardingStartsIn > 0) {
                str = "开始于" + BoardingStartsIn + "分钟";
            } else {
                str = currentCapacity + "/" + flight.nDeparting + "已登机";
                if (!flight.Departing) {
                    str += "\n" + Mathf.Round(BoardingDuration) + "分钟剩余";
                }
            }
			str += "\n" + nPaxQueuedAtDesks + "/" + flight.nDeparting + " standing in line";
            if (BoardingStartsIn <= 0) {
                str += "\n" + (flight.nDepartingScanned - currentCapacity) + "航路中";
            }
			return str;
		}
		
		/// <summary>
		/// True only when every bit of test is set. Example: status 0b101 tested against Boarded
		/// (0b10) gives 0, which is not 2, so false.
		/// </summary>
		public bool isStatus(Status test) => (status & (int)test) == (int)test;
		public void addStatus(Status test) => status |= (int)test;
		public void removeStatus(Status test) => status &= ~(int)test;

		/// <summary>
		/// The setters here and on the following flag properties ignore the assigned value:
		/// assigning false still sets the bit. Only removeStatus clears a bit.
		/// </summary>
		public bool Deplaned {
			get => isStatus(Status.Deplaned);
			set => addStatus(Status.Deplaned);
		}

		public bool Boarded {
			get => isStatus(Status.Boarded);
			set => addStatus(Status.Boarded);
		}

		public bool Refueled {
			get => isStatus(Status.Refueled);
			set => addStatus(Status.Refueled);
		}

		public bool BaggageUnloaded {
			get => isStatus(Status.BaggageUnloaded);
			set => addStatus(Status.BaggageUnloaded);
		}

		/// <summary>
		/// True only when both the outdoor and the indoor loading bits are set; the setter sets
		/// both.
		/// </summary>
		public bool BaggageLoaded {
			get => isStatus(Status.BaggageLoadedOutdoors) && isStatus(Status.BaggageLoadedIndoors);
			set {
				addStatus(Status.BaggageLoadedOutdoors);
				addStatus(Status.BaggageLoadedIndoors);
			}
		}

		public bool ReadyForBoarding => Deplaned;

		/// <summary>
		/// Minutes until departureTime - MIN_BOARDING_DURATION, clamped at 0. Example: departure
		/// 600, minute 550 and minimum 30 give 20; from minute 570 on it is 0.
		/// </summary>
		public int BoardingStartsIn => Mathf.Max(0, flight.departureTime - MIN_BOARDING_DURATION - GameTimer.Minute);

		/// <summary>
		/// The later of the scheduled departure and now plus the remaining boarding. Example:
		/// departure 600, minute 590 and 25 minutes left give 615.
		/// </summary>
		public int RevisedDepartureTime => (int)Mathf.Max(flight.departureTime, GameTimer.Minute + BoardingDuration);

		public int nActiveTasks => enqueuedTasks.Count(e => e.isStarted && !e.isDone);

		bool superOverrideLeaveGate = false;
		/// <summary>
		/// &amp;&amp; binds tighter than ||, so superOverrideLeaveGate alone is enough. Otherwise
		/// every scanned departing passenger must be aboard, no one may be queued at desks, and no
		/// task may be active. On top of that, either the status flags are complete or
		/// departureTime + DepartureGrace is already past (e.g. 600 + 60 means from minute 661).
		/// </summary>
		private bool ReadyLeaveGate => superOverrideLeaveGate || flight.nDepartingScanned == currentCapacity && nPaxQueuedAtDesks == 0 && nActiveTasks == 0 && 
			(ReadyLeaveGateStatus || flight.departureTime + DepartureGrace < GameTimer.Minute);
		private bool ReadyLeaveGateStatus => Deplaned && (Boarded || BoardingDuration <= 0f) && BaggageUnloaded && BaggageLoaded && Refueled;
		SpriteRenderer sprite_renderer;
		GameObject force_departure_btn;

		/// <summary>
		/// Set by the Break Deadlock button; cleared in Awake and OnSpawn.
		/// </summary>
		public bool IsForcedDeparture;
		
		/// <summary>
		/// Counts this flight's passengers standing in queue spots or being served (curAgents) at
		/// the gate's assigned desks. Desks that are not staffed are skipped entirely. It is
		/// recomputed on every read.
		/// </summary>
		public int nPaxQueuedAtDesks {
			get {
				int cnt = 0;
				foreach (GateAgentDesk desk in flight.gate.assignedDesks) {
					if (!desk.IsStaffed())
						continue;

					foreach (var queue in desk.manager.queues) {
						foreach (SmartQueue.Spot spot in queue.spots) {
							if (spot.agent != null && spot.agent.flight == flight) {
								cnt++;
							}
						}
					}

					foreach (Passenger passenger in desk.curAgents) {
						if (passenger.flight == this.flight) {
							cnt++;
						}
					}
				}
				return cnt;
			}
		}
		
		public float FuelLevel => m_FuelLevel;

		/// <summary>
		/// Space left in the tank. Example: capacity 20000 and level 8000 give 12000.
		/// </summary>
		public float RequiredFuelAmount => FuelCapacity - m_FuelLevel;

		GameObject IFuelContainer.gameObject => gameObject;

		/// <summary>
		/// Registered in OnSpawn on the runway's and gate's OnDestroy events, and removed in
		/// OnPool; they only log, and only in debug builds.
		/// </summary>
		void OnRunwayDestroyed() {
			if (UnityEngine.Debug.isDebugBuild)
				Debug.Log("Runway gone away!!");
		}

		void OnGateDestroyed() {
			if (UnityEngine.Debug.isDebugBuild)
				Debug.Log("Gate gone away!!");
		}

		/// <summary>
		/// The highlight button exists only in debug builds. The deadlock button is created once
		/// per activation; pressing it sets superOverrideLeaveGate, which makes ReadyLeaveGate true
		/// so the DockAtGate_Enter wait loop ends.
		/// </summary>
		public override void InspectActivate(GameObject tab) {
			if (UnityEngine.Debug.isDebugBuild)
				tab.GetComponent<UITab>().AddButton("高亮乘客", highlightPassengers);
			if (force_departure_btn == null) {
				force_departure_btn = tab.GetComponent<UITab>().AddButton("Break Deadlock", () => {
					IsForcedDeparture = true;
					superOverrideLeaveGate = true;
					Debug.Log("FORCING THE ISSUE -- ONLY RESERVATION SIDE.");
				});
			}
		}

		/// <summary>
		/// Destroying the button and nulling the reference lets the next InspectActivate create a
		/// fresh one.
		/// </summary>
		public override void InspectDeactivate() {
			base.InspectDeactivate();
			if (force_departure_btn != null) {
				Destroy(force_departure_btn);
				force_departure_btn = null;
			}
		}

		/// <summary>
		/// Builds rich text for the inspector. Departure readiness is coloured green when ready,
		/// red when past departure time (with the overrun against DepartureGrace), and grey
		/// otherwise. Queued tasks are black when done, blue when started and grey when pending.
		/// </summary>
		public override string Inspect(GameObject tab)
		{
            string str = "<b>状态:" + fsm.State.ToString() + " </b>";
            str += "\n- 容量:" + currentCapacity + "/" + Capacity;
            str += "\n- 激活任务:" + nActiveTasks + "/" + enqueuedTasks.Count;
            str += "\n- 登机:" + (BoardingStartsIn == 0 ? BoardingDuration + "分钟剩余" : "开始于" + BoardingStartsIn + "分钟");
            str += "\n- 包裹/Pax启程:" + flight.nArrivalBags + "/" + flight.nArriving;
            str += "\n- 包裹/Pax起飞:" + flight.nDepartingBags + "/" + flight.nDeparting;
            str += "\n- 包裹/Pax激活:" + flight.luggage.Count + "/" + flight.passengers.Count;
			str += "\n- 到达" + (flight.arrivalTime - GameTimer.Minute) + "\n- 启程" + (flight.departureTime - GameTimer.Minute) + " " + (ReadyLeaveGate ? "<color=green>就绪</color>" : (flight.bTimeToDepart ? "<color=red>delayed " + (GameTimer.Minute - flight.departureTime) + "/" + DepartureGrace + "</color>" : "<color=grey>未就绪</color>"));
            // Fuel percent uses format "00", e.g. 5000 of 20000 shows 25. After deplaning, boarded
            // over departing is also shown as a percentage.
            str += "\n- 燃料:" + (m_FuelLevel / FuelCapacity * 100f).ToString("00") + "% (" + m_FuelLevel.ToString("N") + "gal)" + (Deplaned ? " (" + ((float)currentCapacity / (float)flight.nDeparting).ToString("P") + ")" : string.Empty);
			str += "\n- 状态:" + status;
			str += "\n- 准备离开登机口:" + ReadyLeaveGate;
			str += "\n\t启程时间" + flight.bTimeToDepart;
			str += "\n\t激活任务" + nActiveTasks;
			str += "\n\t状态" + ReadyLeaveGateStatus;
			str += "\n\t\t已下机" + Deplaned;
			str += "\n\t\t已登机" + (Boarded || BoardingDuration <= 0f);
			str += "\n\t\t包裹卸载" + BaggageUnloaded;
            str += "\n\t\t包裹装载" + BaggageLoaded + "=O" + isStatus(Status.BaggageLoadedOutdoors) + "+I" + isStatus(Status.BaggageLoadedIndoors);
			str += "\n\t\t已加油" + Refueled;
            str += "\n";
            foreach (Task t in enqueuedTasks) {
				if (t.isDone)
					str += "<color=black>" + t + "</color>\n";
				else if (t.isStarted)
					str += "<color=blue>" + t + "</color>\n";
				else str += "<color=grey>" + t + "</color>\n";
            }
            return str;
		}
		
		/// <summary>
		/// Aircraft that have landed but not yet departed are put back on the tarmac list here.
		/// Depth sorting is computed once and then disabled, and the sprite order is fixed at
		/// 32000. flight and its validator and gate must already be set, because the listener setup
		/// below dereferences them.
		/// </summary>
		public override void OnSpawn() {
			base.OnSpawn();
			if(this.flight != null && this.flight.Landed && !this.flight.Departed)
			{
				Game.current.aircraft_on_tarmac.Add(this);
			}

			DepthSortByY dsb = gameObject.GetComponent<DepthSortByY>();
			if(dsb != null)
			{
				dsb.Init();
				dsb.RequiresContinuousUpdate = false;
				dsb.SetSortOrder();
				dsb.enabled = false;
			}
			if (sprite_renderer == null) {
				sprite_renderer = gameObject.GetComponent<SpriteRenderer>();
			}
			sprite_renderer.sortingOrder = 32000;

			// The sound switch is chosen by exact aircraft name; other names leave the
			// Aircraft_Type switch unset.
			if (name == "庞巴迪猛冲8") {
				AkSoundEngine.SetSwitch("Aircraft_Type", "Bombardier_Dash8", this.gameObject);
			}
			if (name == "比奇飞机1900") {
				AkSoundEngine.SetSwitch("Aircraft_Type", "Beechcraft_1900", this.gameObject);
			}
			if (name == "巴西航空195" || name == "庞巴迪猛冲900" ) {
				AkSoundEngine.SetSwitch("Aircraft_Type", "Smallsize_Passenger_Jet", this.gameObject);
			}

			IsForcedDeparture = false;
			superOverrideLeaveGate = false;

			if (this.flight.validator.selectedRunway != null)
				EventManager.AddListener(this.flight.validator.selectedRunway.gameObject, EventManager.EventType.OnDestroy, OnRunwayDestroyed);
			EventManager.AddListener(this.flight.gate.gameObject, EventManager.EventType.OnDestroy, OnGateDestroyed);
		}

		/// <summary>
		/// Listener removal is null-guarded because the flight, runway or gate may already be gone.
		/// Fuel is refilled to capacity. Only unstarted tasks are taken out of the global queue;
		/// started ones stay there while the local list is cleared. The cached path search is
		/// invalidated so a reused aircraft does not follow an old route.
		/// </summary>
		public override void OnPool() {
			base.OnPool();

			if (this.flight != null && this.flight.validator != null && this.flight.validator.selectedRunway != null)
				EventManager.RemoveListener(this.flight.validator.selectedRunway.gameObject, EventManager.EventType.OnDestroy, OnRunwayDestroyed);
			if (this.flight != null && this.flight.gate != null)
				EventManager.RemoveListener(this.flight.gate.gameObject, EventManager.EventType.OnDestroy, OnGateDestroyed);
			status = 0;
			flight = null;
			runwayExclusiveLock.Clear();
			enginesRunning = true;
			m_FuelLevel = FuelCapacity;
			foreach (Task t in enqueuedTasks) {
				if (t.isStarted) continue;

				Game.current.tasks.Remove(t);
			}
			enqueuedTasks.Clear();
			AkSoundEngine.StopAll(this.gameObject);

			finalApproachTriggered = false;
			releasedRunway = false;
			tween_i = 0f;
			tween_points = null;

			ResumableAstar resumableAstar = GetComponent<ResumableAstar>();
			if (resumableAstar != null) {
				resumableAstar.Invalidated = true;
			}
		}

		/// <summary>
		/// Reuses the passed object when a subclass supplies one; otherwise it creates a new one.
		/// The base class fills its own fields first.
		/// </summary>
		public override object GetData(object obj = null) {
			AircraftAgentData p;
			if (obj == null) p = new AircraftAgentData();
			else p = obj as AircraftAgentData;
			
			p = base.GetData(p) as AircraftAgentData;
			p.status = status;
			p.flight = flight;
			p.runwayPriority = runwayPriority;
			p.parkingPosition = parkingPosition;
			p.runwayEndpoint = runwayEndpoint;
			p.runwayStartpoint = runwayStartpoint;
			p.path = path;
			p.BoardingDuration = BoardingDuration;

			p.enginesRunning = enginesRunning;
			p.m_FuelLevel = m_FuelLevel;
			p.unable_NextState = unable_NextState;
			p.unable_Delay = unable_Delay;
			p.enqueuedTasks = enqueuedTasks;
			p.finalApproachTriggered = finalApproachTriggered;
			p.releasedRunway = releasedRunway;
			p.tween_i = tween_i;
			p.tween_points = tween_points;
			
			return p;
		}

		/// <summary>
		/// After copying the fields back, the material and sprite are reapplied. The sprite name is
		/// "S" + prefix + "_" + the airline's sprite set index padded to two digits, e.g. index 3
		/// gives "..._03". flight must be non-null in the restored data.
		/// </summary>
		public override void ReturnData(object obj) {
			base.ReturnData(obj);
			
			AircraftAgentData p = obj as AircraftAgentData;
			this.status = p.status;
			this.flight = p.flight;
			this.runwayPriority = p.runwayPriority;
			this.parkingPosition = p.parkingPosition;
			this.runwayEndpoint = p.runwayEndpoint;
			this.runwayStartpoint = p.runwayStartpoint;
			path = p.path;
			this.BoardingDuration = p.BoardingDuration;

			enginesRunning = p.enginesRunning;
			m_FuelLevel = p.m_FuelLevel;
			unable_NextState = p.unable_NextState;
			unable_Delay = p.unable_Delay;
			enqueuedTasks = p.enqueuedTasks;
			finalApproachTriggered = p.finalApproachTriggered;
			releasedRunway = p.releasedRunway;
			tween_i = p.tween_i;
			tween_points = p.tween_points;

			sprite_renderer.sharedMaterial = Game.current.Map().OutdoorMaterial;
			sprite_renderer.sprite = SpriteManager.Get("S" + SpriteNamePrefix + "_" + flight.airline.SpriteSetIndex.ToString("D2"));
		}

		/// <summary>
		/// Configures movement for aircraft: speed 2, no steering forces, no path smoothing, and
		/// pathing priority 50 (raised to 100 in TaxiToRunway_Enter). A child shadow renderer is
		/// created at a very low sorting order in 50% black.
		/// </summary>
		protected override void Awake() {
			base.Awake();
			IsForcedDeparture = false;
			am.speed = 2f;
			am.hackNoForces = true;
			am.smoothPath = false;
			this.initialState = State.Spawned;
			am.PathingPriority = 50;
			sprite_renderer = GetComponent<SpriteRenderer>();
			sprite_renderer.sharedMaterial = Game.current.Map().OutdoorMaterial;
			
			GameObject something = new GameObject("Shadow");
			something.transform.SetParent(transform, false);
			myShadow = something.AddComponent<SpriteRenderer>();
			myShadow.sortingLayerName = "Entities";
			myShadow.sortingOrder = -30998;
			shadowColor = Color.black;
			shadowColor.a = 0.5f;
			myShadow.color = shadowColor;
		}
		
		/// <summary>
		/// Fuel drops only while the game is running and the engines are on, and never below 0. The
		/// shadow offset moves from 0.1x to 1.5x the sun direction, and its alpha from 0.7 to 0.1,
		/// as altitude rises from 0 to 1000. Lerp clamps, so altitude 500 gives a 0.8x offset and
		/// alpha 0.4, and anything above 1000 stays at 1.5x and 0.1.
		/// </summary>
		public override void Tick() {
			base.Tick();

			if (GameTimer.Speed > 0 && enginesRunning) {
				m_FuelLevel = Mathf.Max(0f, m_FuelLevel - GameTimer.secondsDelta * FuelConsumption);
			}
			
			Vector2 sun_direction = GameTimer.instance.theSunLight.lightDirection;
			Vector2 furthest_shadow_direction = new Vector2(sun_direction.x * 1.5f, sun_direction.y * 1.5f);
			Vector2 closest_shadow_direction = new Vector2(sun_direction.x * 0.1f, sun_direction.y * 0.1f);
			myShadow.transform.position = this.gameObject.transform.position + Vector3.Lerp(closest_shadow_direction, furthest_shadow_direction, CurrentIndicatedAltitude() / 1000f);
			shadowColor.a = Mathf.Lerp(0.7f, 0.1f, CurrentIndicatedAltitude() / 1000f);
			myShadow.color = shadowColor;
		}

		SpriteRenderer myShadow;
		Color shadowColor;

		/// <summary>
		/// Non-zero only in the approach, landing, takeoff and leave states; on the ground it is 0.
		/// </summary>
		float CurrentIndicatedAltitude()
		{
			if(this.fsm.State == State.InitialApproach || this.fsm.State == State.FinalApproach || this.fsm.State == State.Landing)
			{
				return LandingAltitude();
			}
			if(this.fsm.State == State.Takeoff || this.fsm.State == State.LeaveAirportPlane)
			{
				return TakeoffAltitude();
			}
			return 0f;
		}

		/// <summary>
		/// Distance from runwayStartpoint over 0..90 maps to -1000..2000, clamped to 0..2000. The
		/// aircraft therefore stays at 0 until 30 units out; 45 units gives 500.
		/// </summary>
		float TakeoffAltitude()
		{
			float distance = Vector2.Distance(transform.position, runwayStartpoint);
			float altitude = Mathf.Lerp(-1000f, 2000f, Mathf.Clamp01(distance/90f));
			return Mathf.Clamp(altitude, 0f, 2000f);
		}

		/// <summary>
		/// Progress along the runway during the landing rollout, 0 up to 0.9.
		/// </summary>
		float landing_rollout_percentage;

		/// <summary>
		/// Same mapping as TakeoffAltitude but over 180 units from runwayEndpoint: 0 within 60
		/// units, and 90 units gives 500.
		/// </summary>
		float LandingAltitude()
		{
			float distance = Vector2.Distance(transform.position, runwayEndpoint);
			float altitude = Mathf.Lerp(-1000f, 2000f, Mathf.Clamp01(distance/180f));
			return Mathf.Clamp(altitude, 0f, 2000f);
		}
		
		/// <summary>
		/// These adjust fuel directly with no clamp to 0 or to FuelCapacity.
		/// </summary>
		public void increment(float amount) => m_FuelLevel += amount;
		public void decrement(float amount) => m_FuelLevel -= amount;

		public void fuel_transfer_done()
		{
		}
		
		GameObject txt1;

		/// <summary>
		/// Starting fuel is 30–60% of capacity, e.g. 6000–12000 for 20000. The collider is sized to
		/// the sprite. Boarding lasts half a minute per departing passenger but at least
		/// MIN_BOARDING_DURATION: 100 passengers give 50, 40 give 30. flight must be set.
		/// </summary>
		public void SetRandomAttributes()
		{
			m_FuelLevel = UnityEngine.Random.Range(.3f, .6f) * FuelCapacity;
			sprite_renderer.sharedMaterial = Game.current.Map().OutdoorMaterial;
			sprite_renderer.sprite = SpriteManager.Get("S" + SpriteNamePrefix + "_" + flight.airline.SpriteSetIndex.ToString("D2"));
			myShadow.sprite = sprite_renderer.sprite;
			GetComponent<BoxCollider2D>().size = sprite_renderer.bounds.size;
			BoardingDuration = Mathf.Max(MIN_BOARDING_DURATION, (int)(flight.nDeparting * 0.5f));
		}
		
		/// <summary>
		/// Toggles one shared flag and applies it only to active passengers still on this flight.
		/// </summary>
		public void highlightPassengers()
		{
			pax_highlighted = !pax_highlighted;
			foreach (var passenger in flight.passengers) {
				if (passenger == null || !passenger.isActiveAndEnabled || passenger.flight != this.flight)
					continue;
				
				passenger.IsCircled = pax_highlighted;
			}
		}

		public DG.Tweening.Tween mytween;

		public override IEnumerator Unable_Enter()
		{
			yield return Util.WaitForGameMinutes(unable_Delay);
			fsm.ChangeState(unable_NextState);
		}

		/// <summary>
		/// Picks a runway if none is selected yet. For landing, path[1] is the final approach point
		/// and the last point is the touchdown start. For takeoff, path[0] is the far end and the
		/// start is the opposite side. Spawn and despawn sit 400 units behind and ahead of the
		/// midpoint in the direction of travel. Example: a horizontal runway with start x=100 and
		/// end x=0 moves toward -x, so spawn is at midpoint+400, despawn at midpoint-400, and the
		/// code is "Runway_27".
		/// </summary>
		void SetupFlightParams(bool forLanding = true) {
			string runwayCode = null;
			List<Runway> runwaysInSameDirection = new List<Runway>();
			if (flight.validator.selectedRunway == null) flight.validator.SelectRunway(flight);
			Runway ourRunway = flight.validator.selectedRunway;

			path = ourRunway.GeneratePath(forLanding);
			if (forLanding) {
				finalApproachPoint = path[1];
				runwayStartpoint = path[path.Count - 1];
				runwayEndpoint = ourRunway.OtherSide(runwayStartpoint);
			} else {
				finalApproachPoint = path[path.Count - 2];
				runwayEndpoint = path[0];
				runwayStartpoint = ourRunway.OtherSide(runwayEndpoint);
			}
			
			spawn = ourRunway.Midpoint();
			despawn = ourRunway.Midpoint();

			float depth = 400f;
			
			if (ourRunway.isHorizontal()) {
				// X
				if (runwayStartpoint.x > runwayEndpoint.x) {
					spawn.x += depth;
					despawn.x -= depth;
					
					runwayCode = "Runway_27";
					runwaysInSameDirection = Runway.All.FindAll(e => e.isHorizontal()).OrderBy(e => e.transform.position.y).ToList();
				} else {
					spawn.x -= depth;
					despawn.x += depth;
					
					runwayCode = "Runway_9";
					runwaysInSameDirection = Runway.All.FindAll(e => e.isHorizontal()).OrderByDescending(e => e.transform.position.y).ToList();
				}
			} else {
				// Y
				if (runwayStartpoint.y > runwayEndpoint.y) {
					spawn.y += depth;
					despawn.y -= depth;
					
					runwayCode = "Runway_18";
					runwaysInSameDirection = Runway.All.FindAll(e => !e.isHorizontal()).OrderByDescending(e => e.transform.position.x).ToList();
				} else {
					spawn.y -= depth;
					despawn.y += depth;
					
					runwayCode = "Runway_36";
					runwaysInSameDirection = Runway.All.FindAll(e => !e.isHorizontal()).OrderBy(e => e.transform.position.x).ToList();
				}
			}

			// Parallel runways are sorted by position for the travel direction. Ours gets "R" when
			// more than one exists and it is not first; otherwise it gets "L". Example: the second
			// of two horizontal runways gives "Runway_27R".
			if (runwaysInSameDirection.Count > 1 && runwaysInSameDirection.IndexOf(ourRunway) > 0)
				runwayCode += "R";
			else
				runwayCode += "L";
			
			AkSoundEngine.SetSwitch("Runway_ID", runwayCode, this.gameObject);
			
			// Pulled 10 units toward the start so the rollout stops short of the runway end. This
			// comes after the takeoff branch derived runwayStartpoint from the unmoved endpoint.
			runwayEndpoint = Vector2.MoveTowards(runwayEndpoint, runwayStartpoint, 10);
		}
		
		/// <summary>
		/// Drawn on the UI layer while airborne. The 2 s wait is in real time, so it is unaffected
		/// by game speed.
		/// </summary>
		protected override IEnumerator Spawned_Enter() {
			sprite_renderer.enabled = true;
			sprite_renderer.sortingLayerName = "UI";
			
			AkSoundEngine.PostEvent("AVI_Clear_For_Landing", this.gameObject);
			AkSoundEngine.PostEvent("AVI_Initial_Approach", this.gameObject);

			yield return new WaitForSecondsRealtime(2f);

			fsm.ChangeState(State.InitialApproach);

			yield return null;
		}
		
		/// <summary>
		/// Moves in a straight line from spawn to the touchdown point while turning toward the
		/// runway end. Each frame adds tick/10, so the approach takes 10/tick frames, e.g. 500
		/// frames at tick 0.02.
		/// </summary>
		IEnumerator InitialApproach_Enter() {
			SetupFlightParams(true);
			
			float percent_to_landing = 0f;
			while (percent_to_landing < 1f) {
				rotateTowards(runwayEndpoint, 90f);
				transform.position = Vector2.Lerp(spawn, runwayStartpoint, percent_to_landing);
				percent_to_landing += GameTimer.tick / 10f;

				yield return null;
			}

			AkSoundEngine.PostEvent("AVI_Landing", this.gameObject);
			
			fsm.ChangeState(State.Landing);
		}
		
		/// <summary>
		/// Recomputes geometry when spawn or despawn is unset, e.g. after a restore straight into
		/// this state. The step is tick / SmoothStep(4, 30, p), so the rollout starts fast and
		/// slows as the divisor grows toward 30. It stops at 90% of the runway.
		/// </summary>
		IEnumerator Landing_Enter()
		{
			Log("Landing_Enter");

			if (spawn == default(Vector2) || spawn == Vector2.zero || despawn == default(Vector2) || despawn == Vector2.zero)
				SetupFlightParams(true);
			
			sprite_renderer.sortingLayerName = "Entities";
			
			landing_rollout_percentage = 0f;
			while (landing_rollout_percentage < 0.9f) {
				landing_rollout_percentage += GameTimer.tick / Mathf.SmoothStep(4f, 30f, landing_rollout_percentage);
				transform.position = Vector2.Lerp(runwayStartpoint, runwayEndpoint, landing_rollout_percentage);
				yield return null;
			}
			
			Log("已着陆");
			flight.OnArrival();
			
			fsm.ChangeState(State.TaxiToGate);
		}
		
		/// <summary>
		/// Goes online toward the gate's adjacent taxiway, with the first two adjacent nodes as
		/// goals. One frame is waited if the movement state machine is still switching, and the
		/// runway is released only once.
		/// </summary>
		IEnumerator TaxiToGate_Enter() {
			Log("TaxiToGate_Enter");

			if (!_game.aircraft_on_tarmac.Contains(this))
				_game.aircraft_on_tarmac.Add(this);

			am.speed = SPEED_TAXI;
			var nodes = flight.gate.AdjacentTaxiway();
			if (nodes.Count == 0) {
				Debug.LogError("飞机闸门已经完蛋了，没有临近的滑行道。");
			} else {
				am.GoOnline(nodes[0].VisualCenter(), null, Cell3D.OppositeDirection(am.Facing), null, (Astar3D a3d) => {
					a3d.goals = new List<Node> { nodes[0].Node, nodes[1].Node };
				});
				
				if (am.fsm.IsInTransition)
					yield return null;
				
				if (!releasedRunway) {
					if (!flight.validator.selectedRunway.Release(this)) {
						Debug.Log(FormattedVIN() + "尝试开放跑道——失败！");
					}

					releasedRunway = true;
				}
			}
			yield return null;
		}
		
		/// <summary>
		/// Once the taxiway is reached, repathing is paused so the aircraft holds position for
		/// docking.
		/// </summary>
		void TaxiToGate_Update() {
			if (am.isOnLocation) {
				Log("等待登机口");
				am.PauseRepaths();
				fsm.ChangeState(State.WaitForGate);
			}
		}

		/// <summary>
		/// Four spline points: the current position, one step ahead, the gate's pre-docking
		/// position and the parking position. The gate points are shifted by how far a point lies
		/// when it is set back from the connector toward the gate centre by this aircraft's
		/// centre-to-side marker distance. Also stores parkingPosition as a side effect.
		/// </summary>
		public Vector3[] DockingSplinePathPoints()
		{
			Vector3[] points = new Vector3[4];

			PlaceableObject myself = GetComponent<PlaceableObject>();
			float minDist = Vector2.Distance(myself.GetMarker("中心").worldPosition(), myself.GetMarker("边侧").worldPosition());

			Vector3 naturalPoint = Vector3.MoveTowards(flight.gate.placeable_obj.GetMarker("连接器").worldPosition(), flight.gate.placeable_obj.GetMarker("中心").worldPosition(), minDist);
			Vector3 planeOffsetFromCenter = naturalPoint - flight.gate.placeable_obj.GetMarker("中心").worldPosition();

			points[0] = this.transform.position;
			points[1] = this.transform.position + (Vector3)am.Forward;
			points[2] = flight.gate.preDockingPosition + (Vector2)planeOffsetFromCenter;
			points[3] = parkingPosition = flight.gate.ParkingPosition(this) + (Vector2)planeOffsetFromCenter;
			return points;
		}
		
		/// <summary>
		/// The path tween is built paused and sampled by hand so that progress follows game ticks
		/// and can resume from the saved tween_i. The heading looks 0.1 ahead along the path.
		/// Progress is tick/12 per frame, slowed to 70% after 0.8. After docking the aircraft
		/// counts as refueled, then arrival bags are spawned and unloading is queued.
		/// </summary>
		IEnumerator WaitForGate_Enter() {
			Log("WaitForGate_Enter");
			if (tween_points == null) {
				tween_points = DockingSplinePathPoints();
			} else {
				transform.position = tween_points[0];
			}
			
			mytween = transform.DOPath(
				tween_points,
				2.0f,
				PathType.CatmullRom, PathMode.TopDown2D, 50, Color.white
				).SetEase(Ease.OutQuad).Pause();

			mytween.ForceInit();
			float duration = 1f / 12f;

			while (tween_i<1f)
			{
				transform.position = mytween.PathGetPoint(tween_i);

				Vector3 lookAt = mytween.PathGetPoint(tween_i + 0.1f);
				Vector3 heading = lookAt - transform.position;
				am.Forward = Vector3.Slerp(am.Forward, heading.normalized, am.steeringSpeed * GameTimer.tick);
				
				tween_i += GameTimer.tick * duration * (tween_i > 0.8f? 0.7f: 1.0f);
				
				yield return null;
			}

			tween_i = 0f;
			tween_points = null;
			Refueled = true;
			yield return CreateLuggage();
			UnloadLuggage();

			AkSoundEngine.PostEvent("AVI_Dock_At_Gate", this.gameObject);
			fsm.ChangeState(State.DockAtGate);
			yield return null;
		}
		
		/// <summary>
		/// Boarding opens this many minutes before departure, and it is also the lower bound for
		/// BoardingDuration.
		/// </summary>
		public static int MIN_BOARDING_DURATION = 30;
		
		/// <summary>
		/// Docking runs only while the engines are on, retrying Dock each frame until the connector
		/// reports Docked. Passengers disembark concurrently. Luggage loading starts once deplaned
		/// or once boarding time arrives. Boarding time counts down (seconds/60 gives minutes) only
		/// while some assigned desk has ready staff. On exit the aircraft's tasks are withdrawn
		/// from the global queue.
		/// </summary>
		IEnumerator DockAtGate_Enter() {
			Log("DockAtGate_Enter");
			if (enginesRunning) {
				while (!flight.gate.Dock(this)) {
					yield return null;
				}

				while (flight.gate.connectorState != AircraftGate.ConnectorState.Docked) {
					yield return null;
				}
				
				am.GoOffline();
				enginesRunning = false;
				flight.Docked = true;
			}
			
			StartCoroutine(SpawnPassengers());
			
			while (!ReadyForBoarding && BoardingStartsIn > 0) {
				yield return null;
			}
			LoadLuggage();

			while (!ReadyLeaveGate) {
				if (!Boarded && BoardingStartsIn == 0 && BoardingDuration > 0f) {
					if (flight.gate != null && flight.gate.assignedDesks != null) {
						foreach (GateAgentDesk desk in flight.gate.assignedDesks) {
							if (desk.readyStaff.Count > 0) {
								BoardingDuration = Mathf.Max(0f, BoardingDuration - GameTimer.secondsDelta / 60f);
								break;
							}
						}
					}
				}
				if (flight.isDelayed) {
					flight.SetDelayed();
				}
				yield return null;
			}
			
			flight.Departing = true;
			enqueuedTasks.ForEach((e) => Game.current.tasks.Remove(e));
			fsm.ChangeState(State.LeaveGate);
			yield break;
		}

		/// <summary>
		/// Taxiway reservations are secured first, retrying each game minute, before undocking.
		/// During pushback the aircraft chases target while target slides 2 units along the gate's
		/// rotated left toward maxTarget. speed2 is the ratio of the remaining target distance to
		/// the aircraft's distance, and the loop ends when the aircraft is within 0.01 of target.
		/// lookat drifts from the docking position toward pre-docking, so the nose swings slowly.
		/// </summary>
		public IEnumerator LeaveGate_Enter()
		{
			am.path = new CooperativeAstar.Path();
			while (!flight.gate.SecureAdjacentTaxiway(out am.path.reservations, this)) {
				yield return Util.WaitForGameMinutes(1f);
			}
			
			if (flight.gate.connectorState != AircraftGate.ConnectorState.Undocked) {
				while (!flight.gate.Undock(this)) {
					yield return null;
				}

				while (flight.gate.connectorState != AircraftGate.ConnectorState.Undocked) {
					yield return null;
				}
				
				enginesRunning = true;
				flight.Docked = false;
				AkSoundEngine.PostEvent("AVI_Engine_Start", this.gameObject);
			}

			// tween plane
			// start point: tangent to jetbridge
			// end point: stop pushing against jetbridge

			Vector2 target = flight.gate.preDockingPosition;
			Vector2 maxTarget = flight.gate.preDockingPosition + (Vector2)((flight.gate.transform.rotation) * Vector2.left * 2);
			Vector2 lookat = flight.gate.dockingPosition;

			float speed1 = 1f;
			float speed2 = Vector2.Distance(target, maxTarget) / Vector2.Distance(transform.position, maxTarget);

			while (Vector2.Distance(transform.position, target) > 0.01f) {
				transform.position = Vector3.MoveTowards(transform.position, target, speed1 * GameTimer.tick);
				target = Vector2.MoveTowards(target, maxTarget, speed2 * GameTimer.tick);

				lookat = Vector2.MoveTowards(lookat, flight.gate.preDockingPosition, 1.1f * GameTimer.tick);
				rotateTowards(lookat, 10f);
				yield return null;
			}
			
			flight.gate.Release(this);
			fsm.ChangeState(State.TaxiToRunway);
		}
		
		/// <summary>
		/// Raises pathing priority to 100. Goals are the non-hidden neighbours of the runway start
		/// node; the hidden runway nodes are entered later in ReserveRunway_Enter. At least one
		/// visible neighbour is expected. The aircraft joins the runway queue only after arriving.
		/// </summary>
		IEnumerator TaxiToRunway_Enter() {
			am.PathingPriority = 100;
			SetupFlightParams(false);
			
			var actualGoals = new List<Node>();
			foreach (var n in RoadNode.At(runwayStartpoint).Node.neighbors) {
				if (!n.roadNode.hidden)
					actualGoals.Add(n);
			}
			
			am.GoOnline(actualGoals[0].position, null, flight.gate.DisallowedDirectionAfterUndock(),
				null, (Astar3D a3d) => {
					a3d.goals = actualGoals;
				});

			while (!am.isOnLocation)
				yield return null;
			
			flight.validator.selectedRunway.Enqueue(this, Runway.DEFAULT_PRIORITY);
			fsm.ChangeState(State.ReserveRunway);
			yield return null;
		}
		
		/// <summary>
		/// Retries the reservation every 0.2 game minutes. Clearing releasedRunway lets the takeoff
		/// release this new reservation.
		/// </summary>
		public IEnumerator ReserveRunway_Enter() {
			Log("ReserveRunway_Enter, looking for reservation...");

			if (spawn == default(Vector2) || spawn == Vector2.zero || despawn == default(Vector2) || despawn == Vector2.zero)
				SetupFlightParams(false);
			
			while (!flight.validator.selectedRunway.Reserve(this)) {
				am.n_repaths_since_going_online = 1;	// hack to reduce spam (temporarily)
				yield return Util.WaitForGameMinutes(.2f);
			}
			releasedRunway = false;

			Node node = RoadNode.At(runwayStartpoint).Node;
			Node targetNode = node;
			if (node == null || node.neighbors == null)
				Debug.Log("Node is null?  " + (node==null) + " || pos: " + runwayStartpoint + " || world2game, pre-rounding: " + Game.current.WorldToGameCoords(runwayStartpoint));
			
			var runwayNodes = flight.validator.selectedRunway.Nodes3D();
			
			// Targets the first hidden neighbour that belongs to the runway's own nodes; if none
			// matches, the start node itself is used.
			foreach (Node n in node.neighbors) {
				if (n.roadNode.hidden && runwayNodes.Contains(n)) {
					targetNode = n;
					break;
				}
			}
			
			am.isEnteringRunway = true;
			AkSoundEngine.PostEvent("AVI_Clear_For_TakeOff", this.gameObject);
			// DriveTo is retried every 5 game minutes until it accepts the route; the aircraft
			// then goes offline for the scripted takeoff.
			while (! am.DriveTo(targetNode.position, (Action)null, (Action<Astar3D>)null)) {
				Debug.Log("无法行驶至跑道起点！");
				yield return Util.WaitForGameMinutes(5f);
			}
			
			while (!am.isOnLocation)
				yield return null;
			
			am.GoOffline();
			
			fsm.ChangeState(State.Takeoff);
		}
		
		/// <summary>
		/// If the heading points almost exactly away from the runway end (within 0.5° of 180°), it
		/// is nudged 3° either way at random. This gives rotateTowards a defined side to turn. The
		/// step tick / SmoothStep(40, 10, p) starts slow and accelerates. The runway is released
		/// once the aircraft is more than 85 units from its start.
		/// </summary>
		IEnumerator Takeoff_Enter() {
			sprite_renderer.sortingLayerName = "UI";
			
			if (spawn == default(Vector2) || spawn == Vector2.zero || despawn == default(Vector2) || despawn == Vector2.zero)
				SetupFlightParams(false);

			float angle = Vector2.Angle(am.Forward, runwayEndpoint - (Vector2)transform.position);
			if (180f - angle < 0.5f) {
				am.Forward = Util.RotatePointAroundPivot(am.Forward, Vector3.zero,
					new Vector3(0,0,RandomInstance.rand.NextDouble() < 0.5?3:-3)).normalized;
			}

			AkSoundEngine.PostEvent("AVI_TakeOff", this.gameObject);
			
			float takeoff_roll = 0f;
			Vector2 takeoff_start_pt = transform.position;
			while (takeoff_roll < 1f) {
				rotateTowards(despawn, 10f);
				takeoff_roll += GameTimer.tick / Mathf.SmoothStep(40f, 10f, takeoff_roll);
				transform.position = Vector2.Lerp(takeoff_start_pt, despawn, takeoff_roll);
				if (Vector2.Distance(transform.position, takeoff_start_pt) > 85f) {
					ReleaseRunway();
				}
				yield return null;
			}
			yield return Util.WaitForGameSeconds(UnityEngine.Random.Range(20f, 60f));
		}

		/// <summary>
		/// The takeoff ends when within 5 units of despawn; this fires while Takeoff_Enter is still
		/// in its final wait.
		/// </summary>
		void Takeoff_Update() {
			if (Vector2.Distance(transform.position, despawn) < 5f) {
				fsm.ChangeState(State.LeaveAirportPlane);
			}
		}

		/// <summary>
		/// The flag is set only on success, so a failed release is retried on the next call (each
		/// later takeoff frame and Takeoff_Exit).
		/// </summary>
		void ReleaseRunway() {
			if (!releasedRunway) {
				if (!flight.validator.selectedRunway.Release(this)) {
					Debug.Log(FormattedVIN() + "设法开放跑道——失败！");
				} else {
					releasedRunway = true;
				}
			}
		}

		/// <summary>
		/// Removes the aircraft from the tarmac, makes a final release attempt, and reports the
		/// departure to the flight.
		/// </summary>
		void Takeoff_Exit()
		{
			Game.current.aircraft_on_tarmac.Remove(this);
			AkSoundEngine.PostEvent("AVI_Leave_Airport_Play", this.gameObject);
            ReleaseRunway();
            flight.OnDeparted();
		}

		/// <summary>
		/// Waits 10 real seconds, then returns the object to the pool, where OnPool resets it.
		/// </summary>
		IEnumerator LeaveAirportPlane_Enter() {
			AkSoundEngine.PostEvent("AVI_Leave_Airport_Stop", this.gameObject);

			yield return new WaitForSecondsRealtime(10f);
			ObjectPool.current.Dispose(this.gameObject);
			yield break;
		}

		/// <summary>
		/// Spawns only the bags not yet spawned, one per frame, so re-entering after a restore adds
		/// no duplicates; a count of 0 or less spawns none.
		/// </summary>
		IEnumerator CreateLuggage()
		{
			int nBagsLeft = flight.nArrivalBags - flight.nSpawnedArrivalBags;
			for (int i = 0; i < nBagsLeft; i++)
			{
				ObjectPool.current.Fetch<Luggage>("无可放置处/包裹", true, (Luggage luggage) => {
					luggage.flight = flight;
					luggage.state = Luggage.State.AgentArrival;
				});
				flight.nSpawnedArrivalBags++;
				yield return null;
			}
		}
		
		/// <summary>
		/// With no bags, unloading is complete at once. Otherwise the first outdoor-capable routing
		/// station linked to a working carousel gets an outdoor luggage-car task. Failing that, the
		/// bags are assigned a random cell of the nearest baggage claim zone. In that case
		/// BaggageUnloaded is left unset here, and SpawnPassengers queues an indoor unload after
		/// deplaning.
		/// </summary>
		void UnloadLuggage()
		{
			if (flight.nArrivalBags == 0) {
				BaggageUnloaded = true;
				return;		// nothing to unload
			}
			BaggageCarousel carousel;
			foreach (var p in UnityEngine.GameObject.FindObjectsOfType<LuggageRoutingStation>()) {
				if (p.OutdoorProducerCapable() && FindCarouselFrom(p.connection, out carousel)) {
					addStatus(Status.BaggageUnloading);
					enqueuedTasks.Add(Game.current.tasks.Enqueue(Task.QueueType.LuggageCar, new LuggageTask_Outdoors(this, new List<LuggageRoutingStation> {p}, carousel)));
					return;
				}
			}
			Zone zone = Zone.GetClosestZone(flight.gate.transform.position, Zone.ZoneType.BaggageClaim);
			
			if (zone != null) {
				flight.luggageLocation = zone.coordinates[UnityEngine.Random.Range(0, zone.coordinates.Count)];
			}
			return;
		}

		/// <summary>
		/// Runs at most once per visit because of the BaggageLoading bit. Each direction with
		/// nothing to carry is marked loaded immediately, so only the other direction waits for its
		/// task.
		/// </summary>
		void LoadLuggage()
		{
			if (isStatus(Status.BaggageLoading))
				return;
			addStatus(Status.BaggageLoading);
			var stations = flight.stationsWithLuggage();
			var desks = flight.desksWithLuggage();
			if (stations.Count == 0 && desks.Count == 0) {
				BaggageLoaded = true;
				return;		// nothing to load
			}
			if (stations.Count > 0) {
				enqueuedTasks.Add(Game.current.tasks.Enqueue(Task.QueueType.LuggageCar, new LuggageTask_Outdoors(this, stations)));
			} else {
				addStatus(Status.BaggageLoadedOutdoors);
			}
			
			if (desks.Count > 0) {
				enqueuedTasks.Add(Game.current.tasks.Enqueue(Task.QueueType.Staff, new LuggageTask_Indoors(flight, desks, true)));
			} else {
				addStatus(Status.BaggageLoadedIndoors);
			}
		}
		
		/// <summary>
		/// Picks the functional connected carousel with the smallest lastReservedAt (e.g. 4 over
		/// 10); on a tie the first one wins. It then reserves it for this flight.
		/// </summary>
		bool FindCarouselFrom(NetworkAttachable connection, out BaggageCarousel carousel) {
			carousel = null;
			float returnThis = float.PositiveInfinity;
			foreach (GameObject o in connection.AllConnectedConsumers()) {
				var bc = o.GetComponent<BaggageCarousel>();
				if (bc == null || !bc.IsFunctional(false)) {
					continue;
				}
				if (carousel == null || bc.lastReservedAt < returnThis) {
					carousel = bc;
					returnThis = bc.lastReservedAt;
				}
			}
			if (carousel == null) {
				Debug.Log("未找到行李传送带");
				return false;
			}

			carousel.Reserve(flight);
			return true;
		}
		
		/// <summary>
		/// Starts after 2 game minutes, and only when passengers are enabled and not yet deplaned.
		/// One arrival passenger is spawned per 1–10 game seconds at the gate entry, each assigned
		/// to the first desk, with capacity decremented for each. Random.Range(1, 3) on ints gives
		/// 1 or 2 more minutes before Deplaned is set.
		/// </summary>
		IEnumerator SpawnPassengers()
		{
			yield return Util.WaitForGameMinutes(2f);
			
			if (Spawner.instance.DEBUG_PaxEnabled && !Deplaned) {
			
				while (currentCapacity > 0) {
					currentCapacity--;
					ObjectPool.current.Fetch<Passenger>("Staff/Passenger", true, (Passenger agent) => {
						agent.transform.position = flight.gate.paxEntryPosition;
						agent.flight = flight;
						agent.isArrival = true;
						agent.initialState = State.CheckNeeds;
						agent.desk = flight.gate.assignedDesks[0];
						flight.ConfigureArrivalPassenger(agent);
						agent.needs.AddDefault();
						agent.needs.Add<Needs.LifecycleArrival>();
						agent.AddCarryOn();
					});
					yield return Util.WaitForGameSeconds(UnityEngine.Random.Range(1f, 10f));
				}
	
				yield return Util.WaitForGameMinutes(UnityEngine.Random.Range(1, 3));
				Log("乘客下机");
				Deplaned = true;
				if (!isStatus(Status.BaggageUnloading) && flight.nArrivalBags > 0) {
					addStatus(Status.BaggageUnloading);
					enqueuedTasks.Add(Game.current.tasks.Enqueue(Task.QueueType.Staff, new LuggageTask_Indoors(flight, flight.desksWithLuggage(), false)));
				}
			}
		}

		/// <summary>
		/// Turns the heading toward the target by speed * steeringSpeed * tick. Targets within 0.1
		/// units are ignored, since a direction that short is undefined.
		/// </summary>
		protected void rotateTowards(Vector3 target_location, float speed = 1f)
		{
			Vector2 direction = (Vector2)target_location - (Vector2)am.transform.position;
			if (direction.magnitude > 0.1f) {
				am.Forward = Vector3.Slerp(am.Forward, direction, speed * am.steeringSpeed * GameTimer.tick);
			}
		}

		/// <summary>
		/// Counts as facing the target only when within 0.1 degrees.
		/// </summary>
		protected bool IsRotatedTowards(Vector3 target_location)
		{
			Vector2 direction = (Vector2)target_location - (Vector2)am.transform.position;
			return Vector2.Angle(am.Forward, direction.normalized) < 0.1f;
		}
	}
}
