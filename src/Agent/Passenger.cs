/*
 * Drives one airport passenger as a pooled agent whose state machine repeatedly picks a need,
 * queues tasks and runs them. CheckNeeds asks the NeedManager for a smart object or a desired
 * state, turns the answer into tasks on the shared PassengerTaskRunner, and switches to RunQueue.
 * RunQueue drains those tasks and returns to CheckNeeds when the runner reports nothing left. Tick
 * can mark a departing passenger as having missed the flight, which disables the travel needs and
 * usually sends the agent through AbortQueue to be picked up. OnSpawn and OnPool add and remove
 * the agent from the game and flight passenger lists, and GetData and ReturnData round-trip its
 * fields through PassengerAgentData.
 */
#pragma warning disable 649, 168

using System.Collections;
using System.Collections.Generic;
using UnityEngine;

using QuadTrees;
using MonsterLove.StateMachine;
using Agent;
using Needs;

namespace Agent
{
	public class Passenger : BaseAgent
	{
        /// <summary>
        /// Shared by every passenger: AddCarryOn gives a carry-on when Random.value falls below it,
        /// so 0.6 means roughly 60 percent of passengers carry one.
        /// </summary>
        public static float hasCarryonPercent = 0.6f;

        [System.NonSerialized]
        public Flight flight;
        [System.NonSerialized]
        public bool isArrival;
        [System.NonSerialized]
        public bool hasTickets;
        [System.NonSerialized]
        public SmartQueue.Type queueType;
        [System.NonSerialized]
        public int nLostBags = 0;

        /// <summary>
        /// Holds the ordered task list that the RunQueue states drain; it is created in Awake, and
        /// OnPool resets it so it can be reused.
        /// </summary>
        public PassengerTaskRunner tr;

        [System.NonSerialized]
        public List<Luggage> checkedBags = new List<Luggage>();
        [System.NonSerialized]
        public NeedManager needs;

        [System.NonSerialized]
        public bool isWaitingInLine = false;
        [System.NonSerialized]
        public bool isWandering = false;

        public bool hasTrash = false;
        public bool hasMissedFlight = false;
        /// <summary>
        /// Assigned only in OnPool in this class, where it goes back to zero.
        /// </summary>
        private int abandonmentTime = 0;
        private bool showIDLabel = false;
        private GameObject txtLabel;
        public int id;

        public GateAgentDesk desk;
        public AgentSatisfaction satisfaction;
        public Personality personality;

        /// <summary>
        /// When true, the next CheckNeeds uses the NeedManager's cached bestObject instead of
        /// searching again; CheckNeeds clears it on every call.
        /// </summary>
        public bool needsEvaluated;

        public override string Hover_Heading () { return name; }
        public override string Hover_SubHeading () { return string.Empty; }
        public override string Hover_OtherText () {
            if (CameraZoom.percentZoomed () > 0.6f)
                return needs.Inspect (null);

            return string.Empty;
        }

        /// <summary>
        /// A passenger with one or more Luggage entries in checkedBags counts as having checked
        /// bags.
        /// </summary>
        public bool hasCheckedBags { get { return checkedBags.Count > 0; } }

        /// <summary>
        /// Reuses a caller-supplied PassengerAgentData when one is given and otherwise allocates
        /// one, so the base class fills the same object before the passenger fields are copied in.
        /// </summary>
        public override object GetData(object obj = null)
        {
            PassengerAgentData data;
            if(obj == null) {
                data = new PassengerAgentData ();
            } else {
                data = obj as PassengerAgentData;
            }
            data = (PassengerAgentData)base.GetData (data);
            data.flight = this.flight;
            data.isArrival = this.isArrival;
            data.hasTickets = this.hasTickets;
            data.queueType = this.queueType;
            data.tr = this.tr;
            data.hasTrash = hasTrash;
            data.desk = desk;
            data.personality = personality;
            // Only the list reference is stored, so later changes to checkedBags also appear in
            // the saved data.
            data.checkedBags = checkedBags;
            data.nLostBags = nLostBags;
            data.hasMissedFlight = hasMissedFlight;
            return data;
        }

        /// <summary>
        /// Restores the fields written by GetData; the caller must pass a PassengerAgentData, or
        /// the cast throws.
        /// </summary>
        public override void ReturnData(object obj)
        {
            base.ReturnData (obj);
            PassengerAgentData data   = (PassengerAgentData)obj;
            this.flight               = data.flight;
            this.isArrival            = data.isArrival;
            this.hasTickets           = data.hasTickets;
            this.queueType            = data.queueType;
            this.tr                   = data.tr;
            this.hasTrash             = data.hasTrash;
            this.desk                 = data.desk;
            this.personality          = data.personality;
            this.checkedBags          = data.checkedBags;
            this.nLostBags            = data.nLostBags;
            this.hasMissedFlight      = data.hasMissedFlight;
            if (showIDLabel) {
                this.txtLabel.GetComponent<TextMesh> ().text = GetComponent<Prefab>().guid.ToString();
            }
        }

        /// <summary>
        /// Picks the seating class once per instance: Random.value below 0.3 gives FirstClass,
        /// about 30 percent, and everything else gives Coach.
        /// </summary>
        protected override void Awake () {
            base.Awake ();

            initialState = State.CheckNeeds;
            queueType = (UnityEngine.Random.value < 0.3f) ? SmartQueue.Type.FirstClass : SmartQueue.Type.Coach;
            personality = Personality.Default;

        	needs = gameObject.GetComponent<NeedManager>();
            satisfaction = GetComponent<AgentSatisfaction>();

            if (showIDLabel) {
                txtLabel = Util.Create3D("ZoneText", new Vector3(0, 0, -0.1f), Game.Instance().gameObject);
                txtLabel.GetComponent<TextMesh>().anchor = TextAnchor.MiddleLeft;
                txtLabel.GetComponent<TextMesh>().color = Color.black;
                txtLabel.GetComponent<TextMesh>().fontSize = 24;
                txtLabel.GetComponent<Renderer>().sortingLayerName = "UI";
                txtLabel.transform.SetParent (this.transform, true);
                txtLabel.transform.localPosition = Vector3.zero;
                txtLabel.GetComponent<TextMesh>().text = this.id.ToString();
            }
            // Created after the components are fetched, because the runner receives this passenger
            // when it is built.
            tr = new PassengerTaskRunner (this);
        }

        protected override void Start () {
            base.Start ();
            // The id is read from the Prefab guid in Start, after Awake has already used the
            // default id for the optional label.
            this.id = GetComponent<Prefab> ().guid;
        }

        /// <summary>
        /// Registers the passenger with the global list, and also with its flight's list when a
        /// flight was assigned before spawning.
        /// </summary>
        public override void OnSpawn () {
            base.OnSpawn();

            Game.current.passengers.Add(this);
            if (flight != null)
                flight.passengers.Add(this);
        }

        /// <summary>
        /// Undoes OnSpawn and clears all per-trip state so the pooled object starts clean on its
        /// next spawn.
        /// </summary>
        public override void OnPool () {
            base.OnPool ();

            if (flight != null)
                flight.passengers.Remove(this);
            Game.current.passengers.Remove(this);

            this.tr.Reset ();
            // Clears each bag's back-reference before the list is emptied, so no bag still points
            // at a recycled passenger.
            checkedBags.ForEach((e) => { e.passenger = null; });
            checkedBags.Clear ();
            hasTrash = false;
            hasTickets = false;
            hasMissedFlight = false;
            abandonmentTime = 0;
            isArrival = false;
            flight = null;
            this.broadcast = null;
            nLostBags = 0;
            // Emptying the cache makes AcceptableQueueTypes rebuild it from the current queueType
            // the next time it is called.
            _acceptableQueueTypes.Clear ();
        }

        /// <summary>
        /// Runs while in RunQueue: tr.Update returns true while tasks remain, and once it returns
        /// false the agent goes back to CheckNeeds to choose its next activity.
        /// </summary>
        public void RunQueue_Update () {
            bool hasTasks = tr.Update ();
            if (hasTasks)
                return;

            fsm.ChangeState (State.CheckNeeds, StateTransition.Safe);
        }

        /// <summary>
        /// Same drain loop as RunQueue_Update, but an empty runner sends the agent to State.None
        /// instead of CheckNeeds.
        /// </summary>
        public void RunQueue_EnvironmentEnabled () {
            bool hasTasks = tr.Update ();
            if (hasTasks)
                return;

            Debug.Log ("passenger.tasks is empty, going idle..");
            fsm.ChangeState (State.None, StateTransition.Safe);
        }

        /// <summary>
        /// Yields one frame before evaluating needs, so the state change into CheckNeeds finishes
        /// before new tasks are queued.
        /// </summary>
        public IEnumerator CheckNeeds_Enter () {
            yield return null;
            CheckNeeds ();
        }

        /// <summary>
        /// Handles three outcomes: no object and no desired state gives an idle routine, an object
        /// gives a task to use it, and no object with a desired state switches directly into that
        /// state.
        /// </summary>
        protected void CheckNeeds () {
            SmartObject obj;
            if (!needsEvaluated) {
                obj = needs.FindBestObject ();
                Log ("[CheckNeeds - (new): obj=" + obj + "/state=" + needs.desiredState + "]");
            } else {
                obj = needs.bestObject;
                Log ("[CheckNeeds - (cache): obj=" + obj + "/state=" + needs.desiredState + "]");
            }
            // Clearing the flag here means a cached result is used at most once.
            needsEvaluated = false;

            if (obj == null && needs.desiredState == State.None) {
                // The roll is 0 to 99: below 40 adds a phone idle (40 percent), 40 to 49 adds a
                // laptop idle (10 percent), and 50 or more adds a delayed needs recheck (50
                // percent).
                int rnd = UnityEngine.Random.Range(0, 100);
                tr.Add (new LeaveCurrentZone (this));
                tr.Add (new WanderTask (this));
                if (rnd < 40) {
                    tr.Add (new IdlePhoneTask (this));
                } else if (rnd < 50) {
                    tr.Add (new IdleLaptopTask (this));
                } else {
                    tr.Add (new DelayedCheckNeedsWander (this));
                }
                fsm.ChangeState (State.RunQueue, StateTransition.Safe);
            }
            else if (obj != null) {
                Log ("select " + obj.name + " guid="+ obj.guid());
                // Information utilities supply their own task for this passenger; every other
                // smart object is reached through a generic GoUseTask.
                if (obj is InformationUtility) {
                    tr.Add ((obj as InformationUtility).GetTask (this));
                } else {
                    tr.Add (new GoUseTask (obj));
                }

                ChangeState (State.RunQueue);
            }
            else if (obj == null && needs.desiredState != State.None) {
                // Returns early instead of re-entering the current state, because an Overwrite
                // transition into the same state would restart it.
                if (this.fsm.State == needs.desiredState) {
                    Debug.Log ("OOPS trying to enter same state again=" + this.fsm.State.ToString ());
                    return;
                }
                fsm.ChangeState (needs.desiredState, StateTransition.Overwrite);
            }
        }

        List<SmartQueue.Type> _acceptableQueueTypes = new List<SmartQueue.Type> (2);
        /// <summary>
        /// Builds the list lazily on first use with two entries, the passenger's own queue type and
        /// Any, and then returns the same cached list on later calls.
        /// </summary>
        public List<SmartQueue.Type> AcceptableQueueTypes () {
            if (_acceptableQueueTypes.Count == 0) {
                _acceptableQueueTypes.Add (this.queueType);
                _acceptableQueueTypes.Add (SmartQueue.Type.Any);
            }

            return _acceptableQueueTypes;
        }

        public override void Tick () {
            if (showIDLabel) {
                TextMesh text = txtLabel.GetComponent<TextMesh>();
                this.id = GetComponent<Prefab> ().guid;
                text.text = this.id.ToString();
            }
            if (GameTimer.Speed > 0) {
                // Grows linearly with minutes past departure: with departureTime 600 and Minute
                // 630 it is 0.001 + 0.0001 * 30 = 0.004 per tick. Before departure the term is
                // negative, so the value can fall to zero or below and never succeed.
                double chanceOfMissing = flight == null ? 0 : 0.001 + (0.0001 * (GameTimer.Minute - flight.departureTime));
                // Only departing passengers who have not yet missed a flight are checked, and only
                // once their flight is departing or canceled.
                if (!hasMissedFlight && !isArrival && flight != null && (flight.Departing || flight.Canceled) && RandomInstance.rand.NextDouble () < chanceOfMissing) {
                    ShowThoughtBubble ("<color=red>ARGH</color>");
                    Game.current.TodaysReportData().MissedFlight++;
                    satisfaction.Fail<Needs.BoardFlight> ();
                    // Adds a fixed 0.25 frustration clamped to 1, so a score of 0.9 becomes 1.0
                    // rather than 1.15.
                    needs.Find<Needs.Frustration> ().score = Mathf.Clamp01 (needs.Find<Needs.Frustration> ().score + 0.25f);
                    hasMissedFlight = true;
                    // Turns off every need tied to catching the flight; NormalizeWeights then runs
                    // so satisfaction is rebalanced over the needs that remain.
                    needs.Disable<Needs.Tickets> ();
                    needs.Disable<Needs.CheckBags> ();
                    needs.Disable<Needs.Security> ();
                    needs.Disable<Needs.BoardFlight> ();
                    satisfaction.NormalizeWeights ();
                    Log ("<b>missed flight</b>");

                    // Checks only the first task: food orders and cash-register use are left to
                    // finish, a gate-desk visit aborts at once, and any other case aborts with a
                    // 75 percent chance.
                    if (tr.tasks.Count > 0 && (tr.tasks[0] is OrderFoodTask 
                        || (tr.tasks[0] is GoUseTask && (tr.tasks[0] as GoUseTask).obj is RetailCashRegister))) {
                        // let them finish their food first
                    } else if (tr.tasks.Count > 0 && tr.tasks[0] is GoUseTask && (tr.tasks[0] as GoUseTask).obj is GateAgentDesk) {
                        // go abort NOW
                        fsm.ChangeState (State.AbortQueue, StateTransition.Safe);
                    } else if (RandomInstance.rand.NextDouble () < 0.75) {
                        fsm.ChangeState (State.AbortQueue, StateTransition.Safe);
                    }
                }
            }

            base.Tick ();
        }

        /// <summary>
        /// Waits for the runner to abort its current tasks before queuing the pickup, so
        /// GetPickedUpTask becomes the only task that RunQueue sees.
        /// </summary>
        public IEnumerator AbortQueue_Enter () {
            Log ("AbortQueue - TaskCount: "+ tr.tasks.Count +" || "+ tr.tasks.Join(e => e.ToString(),","));
            yield return tr.Abort ();
            tr.Add (new GetPickedUpTask (this));
            fsm.ChangeState (State.RunQueue, StateTransition.Safe);
        }

        public void AddCarryOn ()
        {
            if (UnityEngine.Random.value < Passenger.hasCarryonPercent) {
                CarryOn_Front = SpriteManager.Get (Util.GetRandomBaggageSprite (true, "Front"));
                // The side-view sprite is found by swapping "_Front" for "_Left" in the chosen
                // sprite's name, so each front baggage sprite needs a matching left sprite.
                CarryOn_Side = SpriteManager.Get (CarryOn_Front.name.Replace ("_Front", "_Left"));
                appearance.Accessory = CarryOn_Front;
            }
        }

        private Sprite CarryOn_Side;
        private Sprite CarryOn_Front;

        /// <summary>
        /// Swaps the carry-on sprite with facing, using the side sprite for front and back and the
        /// front sprite otherwise, then forwards movement to carried gadgets and bags.
        /// </summary>
        public override void OnMovement (Vector2 directionVector) {
            if (CarryOn_Front != null && NewFacing(directionVector) != AgentAppearance.Facing.None) {
                if (NewFacing(directionVector) == AgentAppearance.Facing.Front || NewFacing(directionVector) == AgentAppearance.Facing.Back)
                    appearance.Accessory = CarryOn_Side;
                else
                    appearance.Accessory = CarryOn_Front;
            }

            foreach (Prefab obj in carriedItems) {
                if (obj == null) {
                    Debug.LogError("Some how a PREFAB in carriedItems == null. Hrm.", gameObject);
                    continue;
                }
                // The prefab name decides which component gets the movement, Laptop or Phone, so
                // renaming these prefabs would stop their motion updates.
                if (obj.name.Contains ("笔记本电脑"))
                    obj.GetComponent<Laptop> ().OnMovement (directionVector);
                else if (obj.name.Contains ("电话"))
                    obj.GetComponent<Phone> ().OnMovement (directionVector);
            }

            // Only checked bags that are currently among the carried items follow the passenger's
            // movement.
            foreach (Luggage bag in checkedBags)
            {
                if (carriedItems.Contains (bag.prefab))
                {
                    bag.OnMovement (directionVector);
                }
            }

            base.OnMovement (directionVector);
        }

        public IEnumerator GetPickedUp_Enter () {
            Log ("GetPickedUp_Enter");
            if (checkedBags.Count > 0) {
                foreach (Luggage bag in checkedBags) {
                    if (!carriedItems.Contains (bag.prefab))
                        break;
                }
            }
            tr.Add (new GetPickedUpTask (this));
            fsm.ChangeState (State.RunQueue, StateTransition.Safe);
            yield break;
        }

        /// <summary>
        /// Queues the bag-collection task and hands control straight to RunQueue.
        /// </summary>
        public IEnumerator GetBags_Enter () {
            tr.Add (new GetBagsTask (this));
            fsm.ChangeState (State.RunQueue, StateTransition.Safe);
            yield break;
        }

        bool isLeavingASAP = false;
        /// <summary>
        /// Adds inspector buttons; the quadtree debug button appears only in debug builds, and the
        /// flag it sets is read by Inspect.
        /// </summary>
        public override void InspectActivate (GameObject tab) {
            base.InspectActivate (tab);

            if (Debug.isDebugBuild) {
                tab.GetComponent<UITab>().AddButton("QT Debug", delegate () {
                    debug_quadtree = true;
                });
            }

            tab.GetComponent<UITab>().AddButton("Send Home", delegate () {
                // The isLeavingASAP flag makes repeated clicks start the LeaveASAP coroutine at
                // most once for this instance.
                if (!isLeavingASAP) {
                    gameObject.SetActive (false);
                    gameObject.SetActive (true);
                    isLeavingASAP = true;
                    StartCoroutine (LeaveASAP ());
                }
            });
        }

        /// <summary>
        /// Aborts all tasks and stops movement before forcing LeaveAirport with an Overwrite
        /// transition, so the agent does not resume its previous route.
        /// </summary>
        private IEnumerator LeaveASAP () {
            yield return tr.Abort ();
            mm.StopImmediate ();
            fsm.ChangeState (State.LeaveAirport, StateTransition.Overwrite, true);
        }

        /// <summary>
        /// Static, so one debug rectangle is shared by every passenger being inspected.
        /// </summary>
        private static Vectrosity.VectorLine QT_debugBox;
        private bool debug_quadtree = false;
        /// <summary>
        /// Passing false destroys the shared line and sets it to null, so the next call with true
        /// builds a new one.
        /// </summary>
        void drawRect (bool do_or_dont) {
            if (QT_debugBox == null) {
                QT_debugBox = new Vectrosity.VectorLine("QT debug box", new List<Vector3>(8), 2.0f);
            }
            if (!do_or_dont) {
                Vectrosity.VectorLine.Destroy (ref QT_debugBox);
                QT_debugBox = null;
                return;
            }
            // Draws an 8 by 8 square centred on the passenger at z = -1, the same area the
            // quadtree search in Inspect covers.
            QT_debugBox.MakeRect(new Vector3(gameObject.transform.position.x - 4, gameObject.transform.position.y - 4, -1), new Vector3(gameObject.transform.position.x + 4, gameObject.transform.position.y + 4, -1));
            QT_debugBox.color = Color.blue;
            QT_debugBox.active = true;
            QT_debugBox.Draw3D ();
        }

        /// <summary>
        /// Builds the inspector text from state, satisfaction, position, task queue details,
        /// optional quadtree contents and flight timing, then appends the base class text.
        /// </summary>
        public override string Inspect (GameObject tab) {
            string st = "- 状态:<b>" + fsm.State.ToString () + "</b>"
            + "\n - 满意度:" + satisfaction.score
            + "\n - 运输:" + carriedItems.Count
            + "\n - 位置:" + mm.Position()
            + "\n - 安全区域:" + InSecureArea ()
            + "\n - 交运行李:" + checkedBags.Count
            + "\n - 等候中:" + isWaitingInLine
            + "\n - 盘旋中:" + isWandering
            + "\n" + "生命周期:" + this.needs.lifecycle.tier + " raw=" + this.needs.lifecycle.iterator;
            // Lists the spot and enqueue time of each GoUseTask that holds a spot; other task
            // types are left out here.
            foreach (PassengerTask pt in this.tr.tasks) {
                if (pt is GoUseTask) {
                    var x = pt as GoUseTask;
                    if (x.spot != null) {
                        st += "\n - 地点:" + x.spot.nodePosition + " t=" + x.spot.enqueuedAt;
                    }
                }
            }
            st += "\n " + this.tr.Inspect (" -");
            if (debug_quadtree) {
                drawRect(true);
                List<SmartObject> debugQT = new List<SmartObject>();
                Game.current.smartObjTree.SearchArea (new Quad(gameObject.transform.position.x - 4.0f, gameObject.transform.position.y - 4.0f, gameObject.transform.position.x + 4.0f, gameObject.transform.position.y + 4.0f), ref debugQT);
                st += "\n\nObj in QT: " + debugQT.Count;

                foreach (SmartObject x in debugQT) {
                    st += "\n        " + x.name;
                }
            }
            // Arrivals show minutes since arrival (current minus arrivalTime), and departures show
            // minutes left (departureTime minus current), which goes negative after departure.
            if (flight != null) {
                if (this.isArrival) {
                    st += "\n - 飞机到达" + ((GameTimer.instance.CurrentMinute () - flight.arrivalTime)) + "分钟前";
                    st += flight.gate == null ? "\n" : "登机口处" + flight.gate.name + "\n";
                } else {
                    st += "\n - 飞机启程于" + ((flight.departureTime - GameTimer.instance.CurrentMinute ())) + "分钟";
                    st += flight.gate == null ? "\n" : "登机口处" + flight.gate.name + "\n";
                    st += flight == null ? "\n" : flight.flightSchema.name;
                }
                st += "\ncancelled? " + flight.Canceled;
                st += "\nhasDeparted? " + flight.Departing;
            }
            return st + "\n\n" + base.Inspect (tab);
        }

        /// <summary>
        /// Closing the inspector removes the debug rectangle and turns quadtree debugging off, so
        /// it must be re-enabled on the next inspection.
        /// </summary>
        public override void InspectDeactivate () {
            base.InspectDeactivate ();

            drawRect (false);
            this.debug_quadtree = false;
        }

		/// <summary>
		/// The snapshot object that GetData fills and ReturnData reads; field names match the
		/// Passenger fields they are copied from.
		/// </summary>
		protected class PassengerAgentData : BaseAgentData
		{
            public Flight flight;
            public bool isArrival;
            public bool hasTickets;
            public SmartQueue.Type queueType;
            public PassengerTaskRunner tr;
            public Luggage carryonBag;

            public bool hasTrash;

            public bool hasRetailService;

            public GateAgentDesk desk;

            public Personality personality;

            public List<Luggage> checkedBags;

            public int nLostBags;

            public bool hasMissedFlight;
        }
	}
}
