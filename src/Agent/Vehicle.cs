/*
 * Drives a pooled vehicle through state-machine phases for dropping off and picking up passengers,
 * then sends it away to be returned to the pool. Awake picks the movement component and starts
 * every vehicle in InboundDropoff, whose Enter routine drives to the nearest dropoffs zone.
 * Arrival leads to Dropoff, which spawns the departing passengers one per frame and then moves to
 * Leaving. The pickup path goes InboundPickup, then Pickup, then Leaving; passengers board through
 * Enter, which drains pickupPassengerTasks. GetData and ReturnData save and restore the per-trip
 * fields, and OnPool clears them so a reused vehicle starts empty.
 */
using UnityEngine;
using MonsterLove.StateMachine;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Agent
{   
    public class Vehicle : BaseAgent
    {
        /// <summary>
        /// Ground movement component; set by Awake only for vehicles that are not Aircraft.
        /// </summary>
        [System.NonSerialized] public VehicleMovement vm;
        /// <summary>
        /// Aircraft movement component; set by Awake only for Aircraft, so it stays null on ground
        /// vehicles.
        /// </summary>
        [System.NonSerialized] public AircraftMovement am;
        public int Capacity = 5;                               // The max number of passengers
        public Vector2 footprint = new Vector2(1, 2);       // size of the car
        public Vector2 defaultFrontOffset = new Vector2(0, -1.3f);
        
        [System.NonSerialized] public PickupsZone pickupZone;
        /// <summary>
        /// Passengers still to spawn at the dropoff, counted per flight. Dropoff_Enter decrements
        /// each count and removes the entry once its passengers are spawned.
        /// </summary>
        [System.NonSerialized] public Dictionary<Flight, int> dropoffPassengers = new Dictionary<Flight, int>();
        /// <summary>
        /// Passengers assigned to board but not yet on board. Each entry reserves a seat in
        /// availableCapacity until Enter removes it.
        /// </summary>
        [System.NonSerialized] public List<GetPickedUpTask> pickupPassengerTasks = new List<GetPickedUpTask>();
        /// <summary>
        /// Accumulated game seconds spent in Pickup; it is saved with the vehicle, so a reload
        /// resumes the timer instead of restarting it.
        /// </summary>
        [System.NonSerialized] public float pickupElapsedTime;
        /// <summary>
        /// Pickup gives up after 900 game seconds (60 × 15) even if assigned passengers have not
        /// arrived.
        /// </summary>
        [System.NonSerialized] public float pickupTimeout = 60f * 15;
        /// <summary>
        /// Passengers currently on board. Dropoff_Enter fills it from the spawner and counts it
        /// down, and Enter raises it by one per boarding passenger.
        /// </summary>
        [System.NonSerialized] public int currentCapacity;

        [System.NonSerialized] public double priority;
        [HideInInspector]      public bool DeadlockBreaker;       // Vehicles with this true can't be deadlocked (and so never drive the wrong way).  Things avoid them

        protected VehicleAgentData _data;
        protected bool didPickups;
        protected bool didDropoffs;
        protected TaskManager tasks;
        [System.NonSerialized] public Task task;
        [System.NonSerialized] public bool hasInitialTask;
        private Zone dropoffs;

        /// <summary>
        /// Free seats after counting both passengers on board and those assigned but still walking
        /// over. Example: Capacity 5, currentCapacity 2 and one pending task leave 2 seats.
        /// </summary>
        public int availableCapacity
        {
            get
            {
                return Capacity - currentCapacity - pickupPassengerTasks.Count;
            }
        }

        /// <summary>
        /// Rotates the local offset by the vehicle's heading. With no rotation and the default
        /// offset (0, -1.3), the front lies 1.3 units below the position.
        /// </summary>
        public Vector2 frontOfCar
        {
            get
            {
                return transform.position + transform.rotation * defaultFrontOffset;
            }
        }

        /// <summary>
        /// Mirror of frontOfCar: the same offset with its sign flipped, rotated the same way.
        /// </summary>
        public Vector2 rearOfCar
        {
            get
            {
                return transform.position + transform.rotation * -defaultFrontOffset;
            }
        }

        /// <summary>
        /// Reads the VIN from the aircraft movement component, which Awake sets only on Aircraft.
        /// </summary>
        public string FormattedVIN()
        {
            return "[" + am.VIN + "] ";
        }

        /// <summary>
        /// Fills a caller-supplied data object or a new one. The base class fills its fields first,
        /// and then the vehicle's own fields are added.
        /// </summary>
        public override object GetData(object obj = null)
        {
            VehicleAgentData data;
            if (obj == null)
            {
                data = new VehicleAgentData();
            }
            else
            {
                data = obj as VehicleAgentData;
            }

            data = base.GetData(data) as VehicleAgentData;

            // The dictionary is stored as two parallel lists: flight i in d1 goes with count i in
            // d2. ReturnData relies on this pairing by index.
            foreach (var pair in dropoffPassengers)
            {
                data.d1.Add(pair.Key);
                data.d2.Add(pair.Value);
            }

            data.pickupZone = pickupZone;
            // Stores the list instance itself rather than a copy, so the saved data and the
            // vehicle share one list.
            data.pickupPassengerTasks = pickupPassengerTasks;
            data.pickupElapsedTime = pickupElapsedTime;
            data.currentCapacity = currentCapacity;
            data.priority = priority;

            data.didPickups = didPickups;
            data.didDropoffs = didDropoffs;

            data.task = task;

            data.hasInitialTask = hasInitialTask;
        
            return data;
        }

        /// <summary>
        /// Inverse of GetData: base fields are restored first, then the dropoff dictionary is
        /// rebuilt from the parallel lists. A flight that appears twice in d1 keeps its last count.
        /// </summary>
        public override void ReturnData(object obj)
        {
            base.ReturnData(obj);
            VehicleAgentData data = obj as VehicleAgentData;

            dropoffPassengers.Clear();
            for (int i = 0; i < data.d1.Count; i++)
            {
                dropoffPassengers[data.d1[i]] = data.d2[i];
            }

            pickupZone = data.pickupZone;
            pickupPassengerTasks = data.pickupPassengerTasks;
            pickupElapsedTime = data.pickupElapsedTime;
            currentCapacity = data.currentCapacity;
            priority = data.priority;
            didPickups = data.didPickups;
            didDropoffs = data.didDropoffs;
            task = data.task;

            hasInitialTask = data.hasInitialTask;
        }

        public override void InspectActivate(GameObject tab)
        {
        }

        public override string Inspect(GameObject tab)
        {
            return "Occupants: " + currentCapacity + "/" + Capacity + "\n" + base.Inspect(tab);
        }

        protected override void Awake()
        {
            // The movement component is chosen by runtime type. A component already on the object
            // is reused; otherwise one is added. Either way it is stored in mm before base.Awake
            // runs.
            if (this is Aircraft)
            {
                am = GetComponent<AircraftMovement>();
                if (am == null) am = gameObject.AddComponent<AircraftMovement>();
                mm = am;
                am.spriteFacing = AircraftMovement.SpriteFacing.Up;
            }
            else
            {
                vm = GetComponent<VehicleMovement>();
                if (vm == null) vm = gameObject.AddComponent<VehicleMovement>();
                mm = vm;
            }

            base.Awake();

            // Every vehicle starts in InboundDropoff, whatever the base class set.
            initialState = State.InboundDropoff;

            if (this is Aircraft)
            {
            }
            else
            {
                CheckVehicleLights();
            }

            DeadlockBreaker = false;
        }

        /// <summary>
        /// Clears all per-trip state so a vehicle taken back from the pool does not carry
        /// passengers, tasks, timers or flags from its previous trip.
        /// </summary>
        public override void OnPool()
        {
            base.OnPool();
            pickupZone = null;
            dropoffPassengers.Clear();
            pickupPassengerTasks.Clear();
            currentCapacity = 0;
            DeadlockBreaker = false;
            description = string.Empty;
            didPickups = false;
            didDropoffs = false;
            pickupElapsedTime = 0f;
            task = null;
            hasInitialTask = false;

            // Only aircraft have am set; their pathing priority goes back to 50.
            if (am != null)
            {
                am.PathingPriority = 50;
            }
        }

        public override void OnSpawn()
        {
            base.OnSpawn();

            CheckVehicleLights();

            DeadlockBreaker = false;
        }

        void BecomeDeadlockBreaker()
        {
            DeadlockBreaker = true;
        }

        /// <summary>
        /// Aircraft are skipped. On ground vehicles, every child light is turned on whenever
        /// daylightAmount is below 1, so any amount of darkness lights them, and their shadow
        /// layers are cleared.
        /// </summary>
        void CheckVehicleLights()
        {
            if (this is Aircraft)
            {
                return;
            }

            SFLight[] lights = gameObject.GetComponentsInChildren<SFLight>();
            foreach (SFLight sfl in lights)
            {
                sfl.enabled = GameTimer.instance.daylightAmount() < 1f;
                sfl.shadowLayers = 0;

            }
        }

       

        protected virtual IEnumerator Spawned_Enter() { yield return null; }
        protected virtual IEnumerator Idle_Enter()
        {
            yield return null;
        }
        protected virtual IEnumerator MoveToZone_Enter() { yield return null; }
        protected virtual void Spawned_Update() { }

        protected virtual IEnumerator InboundDropoff_Enter()
        {
            AkSoundEngine.PostEvent("Vehicle_Road_Drive", gameObject);
            AkSoundEngine.SetRTPCValue("Vehicle_Speed", 50, gameObject);

            // If no dropoffs zone exists, the vehicle goes straight to Dropoff, where passengers
            // are still spawned at its current position.
            dropoffs = Zone.GetClosestZone(transform.position, Zone.ZoneType.Dropoffs);
            if (dropoffs == null)
            {
                fsm.ChangeState(State.Dropoff);
                yield break;
            }
            // Each failed DriveTo waits 5 game minutes before retrying. After the fourth failure
            // the counter reaches 4, which exceeds 3, so the vehicle gives up and leaves.
            int repaths_failed = 0;
            while (!vm.DriveTo(dropoffs, null))
            {
                ShowThoughtBubble("Stuck!");
                if (dropoffs == null)
                {
                    UnityEngine.Debug.Log("DROPOFFS IS NULL.");
                }
                repaths_failed += 1;
                yield return Util.WaitForGameMinutes(5);
                if (repaths_failed > 3)
                {
                    fsm.ChangeState(State.Leaving);
                    break;
                }
            }
        }
        /// <summary>
        /// Arrival is detected either by the movement component or by a probabilistic check. On
        /// about 10% of frames, a random point on the zone's sector perimeter is sampled, and the
        /// vehicle counts as arrived if it is within 4 units of that point.
        /// </summary>
        protected virtual void InboundDropoff_Update()
        {
            bool close = false;
            if (dropoffs != null)
            {
                if (dropoffs.sector != null)
                {
                    if (UnityEngine.Random.Range(0f, 1f) > 0.9f)
                    {
                        close = Vector2.Distance(dropoffs.sector.RandomPerimeterV2, transform.position) < 4f;
                    }
                }
            }
            if (vm.isOnLocation || close)
            {
                
                vm.StopImmediate();
                fsm.ChangeState(State.Dropoff);
            }
        }

        /// <summary>
        /// Passengers are spawned only when the spawner's passenger flag is on and this vehicle has
        /// not already dropped off. The didDropoffs guard keeps a re-entered state from spawning a
        /// second batch.
        /// </summary>
        protected virtual IEnumerator Dropoff_Enter()
        {
            AkSoundEngine.PostEvent("Vehicle_Road_Slow", gameObject);
            AkSoundEngine.SetRTPCValue("Vehicle_Speed", 1, gameObject);

            if (Spawner.instance.DEBUG_PaxEnabled && !didDropoffs)
            {
                // Step 1: determine dropoffs
                if (dropoffPassengers.Count == 0) // re-entrance might have already computed this, so don't override
                {
                    // The spawner returns per-flight passenger counts and sets currentCapacity
                    // through the out parameter, so the number on board matches the dropoff total.
                    dropoffPassengers = Spawner.instance.GetDropoffPassengers(Capacity, out currentCapacity);
                }
    
                // Step 2: warn spawner that we are leaving before passengers spawn
                Spawner.instance.OnInboundDropoffLeaving(this);

                // Step 3: spawn dropoffs
                List<Flight> flights = new List<Flight>(dropoffPassengers.Keys.ToArray());
                // Checked once for the whole batch. When no dropoffs zone exists anywhere, every
                // spawned passenger gets +0.25 frustration.
                bool hasDropoffsZone = (Zone.FindByType(Zone.ZoneType.Dropoffs).Count > 0);

                foreach (Flight flight in flights)
                {
                    int nPassengers = dropoffPassengers[flight];

                    for (int i = 0; i < nPassengers; i++)
                    {
                        // Stops spawning for this flight, with a log message, once the index
                        // reaches Capacity, so no flight spawns more than Capacity passengers.
                        if (i >= Capacity)
                        {
                            UnityEngine.Debug.Log("<b>警告:</b>载具容量比预计卸货量的要小！");
                            break;
                        }

                        // Takes a passenger from the object pool and configures it as a departing,
                        // non-arrival passenger with carry-on luggage and default, departure and
                        // information needs.
                        ObjectPool.current.Fetch<Passenger>("Staff/Passenger", true, (Agent.Passenger agent) =>
                            {
                                agent.transform.position = (Vector2)transform.position;
                                agent.flight = flight;
                                agent.isArrival = false;
                                agent.initialState = State.CheckNeeds;

                                agent.AddCarryOn();

                                flight.ConfigureDepartingPassenger(agent);

                                agent.needs.AddDefault();
                                agent.needs.Add<Needs.LifecycleDeparture>();
                                agent.needs.Add<Needs.Information>();
                                if (!hasDropoffsZone)
                                {
                                    agent.needs.Find<Needs.Frustration>().score += 0.25f;
                                }
                            }
                        );

                        // The counters are decremented after each spawn and the routine yields one
                        // frame. Example: a flight with 3 passengers and currentCapacity 3 takes
                        // three frames and ends at 0, and then its entry is removed.
                        flight.nDepartingPendingSpawn--;

                        currentCapacity--;
                        dropoffPassengers[flight]--;
                        yield return null;
                    }
                    dropoffPassengers.Remove(flight);
                }
            }
            didDropoffs = true;
            // Waits 2 to 4 game minutes after the last passenger before driving off.
            yield return Util.WaitForGameMinutes(UnityEngine.Random.Range(2f, 4f));
            fsm.ChangeState(State.Leaving);
        }

        /// <summary>
        /// Picks the first PickupsZone that FindAll returns and reports whether any exists.
        /// InboundPickup_Enter needs pickupZone to be set.
        /// </summary>
        protected bool SetPickupZone()
        {
            pickupZone = null;
            foreach (PickupsZone po in Zone.FindAll<PickupsZone>())
            {
                if (pickupZone == null)
                {
                    pickupZone = po;
                }
            }
            return pickupZone != null;
        }

        /// <summary>
        /// Without a pickup zone, or when no route is found, the vehicle leaves right away.
        /// Otherwise the spawner is told the vehicle is arriving, and the routine polls each frame
        /// until it is on location.
        /// </summary>
        protected virtual IEnumerator InboundPickup_Enter()
        {
            AkSoundEngine.PostEvent("Vehicle_Road_Drive", gameObject);
            AkSoundEngine.SetRTPCValue("Vehicle_Speed", 50, gameObject);
            if (pickupZone == null)
            {
                UnityEngine.Debug.LogError("ERROR: NO 'PICKUPS' ZONE");
                fsm.ChangeState(State.Leaving);
                yield break;
            }

            if (!vm.DriveTo(pickupZone))
            {
                fsm.ChangeState(State.Leaving);
                yield break;
            }

            Spawner.instance.OnVehicleArriving(this);

            while (!vm.isOnLocation)
            {
                yield return null;
            }
            fsm.ChangeState(State.Pickup);
        }

        /// <summary>
        /// If nothing is assigned yet, one passenger is requested. The loop runs until Enter has
        /// removed every pending task or the timeout passes. Buses keep requesting more passengers
        /// while seats remain.
        /// </summary>
        protected virtual IEnumerator Pickup_Enter()
        {
            if (pickupPassengerTasks.Count == 0)
            {
                Spawner.instance.AssignOnePassenger(this);
            }

            while (pickupPassengerTasks.Count > 0 && pickupElapsedTime < pickupTimeout)
            {
                pickupElapsedTime += GameTimer.secondsDelta;

                if (this is VehicleBus && availableCapacity > 0)
                {
                    if (Spawner.instance.AssignOnePassenger(this))
                    {
                    }
                }

                yield return null;
            }

            // Release unused tasks.  Shouldn't be used still.
            foreach (GetPickedUpTask t in pickupPassengerTasks)
            {
                t.SetPickupVehicle(null);
            }

            pickupPassengerTasks.Clear();

            didPickups = true;

            fsm.ChangeState(State.Leaving);
            yield break;
        }

        /// <summary>
        /// Boards a passenger only if its task was assigned to this vehicle. The task leaves the
        /// spawner's ready list and this vehicle's pending list, the count on board rises by one,
        /// and the passenger object goes back to the pool.
        /// </summary>
        public bool Enter(GetPickedUpTask passenger_task)
        {
            if (pickupPassengerTasks.Contains(passenger_task))
            {
                Spawner.instance.RemoveReadyPickup(passenger_task);
                pickupPassengerTasks.Remove(passenger_task);
                currentCapacity += 1;
                ObjectPool.current.Dispose(passenger_task.agent.gameObject);
                return true;
            }
            else
            {
                return false;
            }
        }

        protected virtual IEnumerator Leaving_Enter()
        {
            // Runs once the despawn point is reached: stops this vehicle's sounds and returns it
            // to the pool.
            System.Action onArrival = () =>
            {
                AkSoundEngine.StopAll(gameObject);
                ObjectPool.current.Dispose(gameObject);
            };

            Spawner.instance.OnVehicleLeaving(this);

            AkSoundEngine.PostEvent("Vehicle_Road_DriveOff", gameObject);
            AkSoundEngine.SetRTPCValue("Vehicle_Speed", 50, gameObject);
            // Retries every 5 game minutes until a route to the despawn nodes is found, with no
            // limit on attempts.
            while (!vm.DriveTo(Spawner.instance.DespawnNodes, onArrival, false))
            {
                ShowThoughtBubble("Stuck!");
                yield return Util.WaitForGameMinutes(5);
            }
            yield return null;
        }


        /// <summary>
        /// Save shape for Vehicle. d1 and d2 hold the dropoffPassengers dictionary as parallel
        /// lists of flights and counts.
        /// </summary>
        protected class VehicleAgentData : BaseAgent.BaseAgentData
        {
            public List<Flight> d1 = new List<Flight>();
            public List<int> d2 = new List<int>();
            public PickupsZone pickupZone;
            public List<GetPickedUpTask> pickupPassengerTasks;
            public float pickupElapsedTime;
            public int currentCapacity;
            public double priority;
            public bool didPickups;
            public bool didDropoffs;
            public Task task;
            public bool hasInitialTask;

        }
    }
}
