/*
 * Brings passengers and aircraft into the airport. Each Update, while the game runs and is loaded,
 * it releases at most one queued vehicle at a free spawn road node and enqueues buses and drop-off
 * cars on minute timers. It also updates how many passengers each of today's flights needs
 * spawned, using the spawn curve, and tries to spawn aircraft that are due. Vehicles wait
 * deactivated in a priority queue until SpawnTheQueue places them. Spawn and despawn nodes are
 * rebuilt lazily from the top and bottom road rows after SetDirtyRoads marks them dirty. It also
 * tracks drop-off vehicles, waiting pickup tasks and pickup vehicles so their capacities can be
 * compared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Agent;
using DG.Tweening;
using UnityEngine;
using ca.belsanor.Collections;

[Serializable]
public class Spawner: MonoBehaviour {
    // Settings
    public bool IsSpawnNodesDirty = true;
    public bool IsDespawnNodesDirty = true;

    public bool bAirportOpen = false;
    /// <summary>
    /// Game second of the last spawn attempt; SpawnTheQueue waits t_spawnCooldown seconds past it.
    /// </summary>
    public int t_spawned = 0;

    // Components
    [NonSerialized] private Game _game;

    /// <summary>
    /// Maps a flight's timeToDeparture01 to the fraction of its departing passengers that should be
    /// spawned by then.
    /// </summary>
    [SerializeField]
    public AnimationCurve flightPassengerSpawnCurve;

    /// <summary>
    /// When set, the first released vehicle sets one, which stops all later queue spawning.
    /// </summary>
    bool spawnOneVehicle = false;

    public int next_bus_at = 0;
    public int next_car_at = 0;

    private bool one;

    List<RoadNode> _spawnNodes = new List<RoadNode>();
    List<RoadNode> _despawn_nodes = new List<RoadNode>();

    public Vector2 DespawnPoint = new Vector2(0, 0);

    /// <summary>
    /// Rebuilds only when dirty. For each i below tech_nSpawnNodes it tries columns 2i then 2i+1 on
    /// the top road row and keeps the first node that is enabled, not a taxi node, not facing up
    /// and not already listed; with 2 nodes, columns 0–1 and 2–3 are checked.
    /// </summary>
    public List<RoadNode> SpawnNodes {
        get {
            if (IsSpawnNodesDirty) {
                _spawnNodes.Clear();
                for (int i = 0; i < instance.tech_nSpawnNodes; i++) {
                    RoadNode candidate = RoadNode.At(new Vector2(i * 2, Game.current.size_y - 1));
                    if (candidate != null
                        && candidate.enabled
                        && candidate.isTaxi == false
                        && candidate.direction != Vector2.up
                        && _spawnNodes.Contains(candidate) == false
                    ) {
                        _spawnNodes.Add(candidate);
                        continue;
                    }

                    candidate = RoadNode.At(new Vector2(i * 2 + 1, Game.current.size_y - 1));
                    if (candidate != null
                        && candidate.enabled
                        && candidate.isTaxi == false
                        && candidate.direction != Vector2.up
                        && _spawnNodes.Contains(candidate) == false
                    ) {
                        _spawnNodes.Add(candidate);
                        continue;
                    }
                }
                IsSpawnNodesDirty = false;
            }
            return _spawnNodes;
        }
    }
    /// <summary>
    /// Random pick among spawn nodes not in use; null when all are busy or none exist.
    /// </summary>
    public RoadNode AvailableSpawnNode {
        get {
            List<RoadNode> options = SpawnNodes.FindAll(e => !e.IsInUse()).ToList();
            if (options.Count == 0) {
                return null;
            }
            return options[UnityEngine.Random.Range(0, options.Count)];
        }
    }

    /// <summary>
    /// Same rule as SpawnNodes, applied to row 0 and driven by tech_nDespawnNodes.
    /// </summary>
    public List<RoadNode> DespawnNodes {
        get {
            if (IsDespawnNodesDirty) {
                _despawn_nodes.Clear();
                for (int i = 0; i < instance.tech_nDespawnNodes; i++) {
                    RoadNode candidate = RoadNode.At(new Vector2(i * 2 + 0, 0));
                    if (candidate != null
                        && candidate.enabled
                        && candidate.isTaxi == false
                        && candidate.direction != Vector2.up
                        && _despawn_nodes.Contains(candidate) == false
                    ) {
                        _despawn_nodes.Add(candidate);
                        continue;
                    }

                    candidate = RoadNode.At(new Vector2(i * 2 + 1, 0));
                    if (candidate != null
                        && candidate.enabled
                        && candidate.isTaxi == false
                        && candidate.direction != Vector2.up
                        && _despawn_nodes.Contains(candidate) == false
                    ) {
                        _despawn_nodes.Add(candidate);
                    }
                }
                IsDespawnNodesDirty = false;
            }
            return _despawn_nodes;
        }
    }
    public Vector2 SpawnPoint {
        get {
            return new Vector2(0, Game.current.size_y - 1);
        }
    }

    /// <summary>
    /// Called when roads change, so both node lists are rebuilt on their next read.
    /// </summary>
    public static void SetDirtyRoads() {
        instance.IsSpawnNodesDirty = true;
        instance.IsDespawnNodesDirty = true;
    }

    public static Spawner instance {
        get { return Game.current.spawner; }
    }

    /// <summary>
    /// Vehicles wait here deactivated until a spawn node is free; NonSerialized keeps the queue out
    /// of Unity serialization.
    /// </summary>
    [NonSerialized]
    public ConcurrentPriorityQueue<Vehicle> queue = new ConcurrentPriorityQueue<Vehicle>();
    public bool DEBUG_PaxEnabled = true;
    private bool spawnVehicles = true;
    private bool spawnAircraft = true;

    // Scheduled inbound drop-off cars
    public List<Agent.Vehicle> inboundDropoffVehicles = new List<Agent.Vehicle>();
    /// <summary>
    /// Total Capacity of drop-off vehicles that have been announced and not yet left.
    /// </summary>
    public int inboundDropoffCapacity {
        get { return inboundDropoffVehicles.Sum(e => e.Capacity); }
    }

    public List<GetPickedUpTask> inboundPickup_Tasks = new List<GetPickedUpTask>();
    public List<Vehicle> inboundPickup_Vehicles = new List<Vehicle>();

    public int t_spawnCooldown = 60;

    public int tech_nBuses = 1;
    public int tech_busCapacity = 100;
    public int tech_nSpawnNodes = 1;
    public int tech_nDespawnNodes = 1;
    public int bus_interval = 30;
    public int car_interval = 1;

    /// <summary>
    /// Free seats on the pickup vehicles currently present.
    /// </summary>
    public int inboundPickup_Capacity {
        get { return inboundPickup_Vehicles.Sum(e => e.availableCapacity); }
    }
    public int inboundPickup_nReady {
        get {
            return inboundPickup_Tasks.Count;
        }
    }

    /// <summary>
    /// Passengers waiting beyond the free seats: 7 waiting tasks against 4 free seats gives 3, and
    /// more seats than tasks gives 0.
    /// </summary>
    public int inboundPickup_nRequired
    {
        get {
            return Mathf.Max(0, inboundPickup_Tasks.Count - inboundPickup_Capacity);
        }
    }

    public void RemoveReadyPickup(GetPickedUpTask task) {
        inboundPickup_Tasks.Remove(task);
    }

    /// <summary>
    /// Duplicate adds are ignored.
    /// </summary>
    public void AddReadyPickup(GetPickedUpTask task) {
        if (!inboundPickup_Tasks.Contains(task)) {
            inboundPickup_Tasks.Add(task);
        }
    }

    /// <summary>
    /// Hands the oldest waiting task to the vehicle and links the two both ways; returns false when
    /// nobody is waiting.
    /// </summary>
    public bool AssignOnePassenger(Vehicle vehicle) {
        if (inboundPickup_Tasks.Count > 0) {
            GetPickedUpTask task = inboundPickup_Tasks[0];
            inboundPickup_Tasks.Remove(task);
            vehicle.pickupPassengerTasks.Add(task);
            task.SetPickupVehicle(vehicle);
            return true;
        }
        return false;
    }

    public void OnVehicleArriving(Vehicle v) {
        if (!inboundPickup_Vehicles.Contains(v)) {
            inboundPickup_Vehicles.Add(v);
        }
    }

    public void OnVehicleLeaving(Vehicle v) {
        inboundPickup_Vehicles.Remove(v);
    }

    /// <summary>
    /// Chance per car check of sending a drop-off car: 0.04 with one spawn node, 0.05 with two.
    /// </summary>
    double pDropoffsCar {
        get { return 0.03 + 0.01 * tech_nSpawnNodes; }
    }

    double pPickupsCar {
        get { return 0.03 + 0.01 * tech_nSpawnNodes; }
    }

    /// <summary>
    /// Refreshes the road sprites of spawn and despawn nodes, then redraws the arrow and sign
    /// indicators.
    /// </summary>
    public void Redraw() {
        foreach (RoadNode spawn_node in SpawnNodes) {
            RoadNodeBitmask.SetSprites(spawn_node);
        }
        foreach (RoadNode despawn_node in DespawnNodes) {
            RoadNodeBitmask.SetSprites(despawn_node);
        }
        DisplaySpawnPoints();
        DisplayDespawnPoints();
    }

    List<GameObject> _spawnIndicators = new List<GameObject>();

    /// <summary>
    /// Destroys the previous indicators first, so repeated calls don't stack them. It then draws
    /// one arrow above the top edge at column 2i+1 per spawn node, plus an entrance sign sized by
    /// node count: small for 1, medium for 2, large otherwise.
    /// </summary>
    public void DisplaySpawnPoints() {
        foreach (GameObject entry in _spawnIndicators) {
            GameObject.Destroy(entry);
        }
        _spawnIndicators.Clear();

        for (int i = 0; i < instance.tech_nSpawnNodes; i++) {
            Arrow arrow = Util.Create3D("Arrow", Vector3.zero).GetComponent<Arrow>();
            arrow.SetTheme("phat");
            arrow.Draw(new Vector2(i * 2 + 1, Game.current.size_y + 1.5f), new Vector2(i * 2 + 1, Game.current.size_y + 0.5f));
            _spawnIndicators.Add(arrow.gameObject);
        }

        // Airport Sign
        GameObject sign;
        if (instance.tech_nSpawnNodes == 1) {
            sign = GameObject.Instantiate(Resources.Load<GameObject>("NonPlaceable/AirportEntrance_Small"));
            sign.transform.position = new Vector3(-1.5f, Game.current.size_y - 0.25f);
            sign.transform.localScale = new Vector3(1, 1, 1);
        } else if (instance.tech_nSpawnNodes == 2) {
            sign = GameObject.Instantiate(Resources.Load<GameObject>("NonPlaceable/AirportEntrance_Medium"));
            sign.transform.position = new Vector3(-2.0f, Game.current.size_y - 0.25f);
            sign.transform.localScale = new Vector3(1, 1, 1);
        } else {
            sign = GameObject.Instantiate(Resources.Load<GameObject>("NonPlaceable/AirportEntrance_Large"));
            sign.transform.position = new Vector3(-1.0f, Game.current.size_y - 0.25f);
            sign.transform.localScale = new Vector3(1, 1, 1);
        }
        sign.GetComponent<SpriteRenderer>().sharedMaterial = Game.current.Map().OutdoorMaterial;
        _spawnIndicators.Add(sign);
    }

    List<GameObject> _despawnIndicators = new List<GameObject>();

    /// <summary>
    /// Same rebuild for the despawn arrows, drawn below row 0.
    /// </summary>
    public void DisplayDespawnPoints() {
        foreach (GameObject entry in _despawnIndicators) {
            GameObject.Destroy(entry);
        }
        _despawnIndicators.Clear();

        for (int i = 0; i < instance.tech_nDespawnNodes; i++) {
            Arrow arrow = Util.Create3D("Arrow", Vector3.zero).GetComponent<Arrow>();
            arrow.SetTheme("phat");
            arrow.Draw(new Vector2(i * 2 + 1, -0.5f), new Vector2(i * 2 + 1, -1.5f));
            _despawnIndicators.Add(arrow.gameObject);
        }
    }


    // Scheduled inbound drop-off cars
    public void OnInboundDropoffArriving(Agent.Vehicle v) {
        if (!inboundDropoffVehicles.Contains(v)) {
            inboundDropoffVehicles.Add(v);
        }
    }

    public void OnInboundDropoffLeaving(Agent.Vehicle v) {
        inboundDropoffVehicles.Remove(v);
    }

    /// <summary>
    /// Puts timers and upgrade values back to their starting numbers and empties the vehicle queue
    /// and the drop-off list.
    /// </summary>
    public void Reset() {
        next_bus_at = 0;
        next_car_at = 0;
        car_interval = 1;
        bus_interval = 30;
        tech_nSpawnNodes = 1;
        tech_nDespawnNodes = 1;
        tech_nBuses = 1;
        tech_busCapacity = 100;
        queue.Clear();
        inboundDropoffVehicles.Clear();
    }

    /// <summary>
    /// Deactivates the vehicle and queues it by priority; it appears only when SpawnTheQueue
    /// dequeues it.
    /// </summary>
    public void RequestVehicle(Vehicle vehicle, double priority = 10) {
        vehicle.gameObject.SetActive(false);
        vehicle.priority = priority;
        queue.Enqueue(priority, vehicle);
    }

    /// <summary>
    /// Registers itself as the game's spawner and hooks midnight flight generation and hourly
    /// satisfaction sampling into the game timer; it logs a notice when any spawn switch differs
    /// from its default.
    /// </summary>
    private void Awake() {
        Game.current.spawner = this;

        if (spawnOneVehicle || !spawnVehicles || !spawnAircraft || !DEBUG_PaxEnabled) {
            Debug.Log("<b>Custom Spawner.cs settings!</b>");
        }

        GameTimer.instance.DailyMidnightUpdates.Add(
            new GameTimeIntervalUpdates(() => {
                Game.current.flightScheduler.GenerateFlights();
            })
        );
        GameTimer.instance.HourlyUpdates.Add(
            new GameTimeIntervalUpdates(() => {
                Game.current.TodaysReportData().SampleSatisfaction();
            })
        );
    }

    void Update() {
        if (GameTimer.Speed > 0 && Game.isLoaded) {
            SpawnTheQueue();
            EnqueueBuses();
            EnqueueCars();

            Game.current.supplies.CheckPendingDeliveries();

            for (int i = Game.current.flightScheduler.Today.Count - 1; i >= 0; i--) {
                Flight flight = Game.current.flightScheduler.Today[i];
                if (flight != null) {
                    // nDepartingRequiringSpawn is nDeparting times the clamped curve value,
                    // truncated: 100 departing passengers with a curve value of 0.255 gives 25.
                    flight.nDepartingRequiringSpawn = (int)Mathf.Lerp(0, flight.nDeparting, Mathf.Clamp01(flightPassengerSpawnCurve.Evaluate(flight.timeToDeparture01)));
                    SpawnAircraft(flight);
                }
            }
        }
    }

    void EnqueueCars() {
        // Fires once the game minute reaches next_car_at, then rolls pDropoffsCar; a car takes up
        // to 5 passengers and is requested only when at least one was reserved.
        if (GameTimer.Minute >= next_car_at) {
            next_car_at = GameTimer.Minute + car_interval;

            if (RandomInstance.rand.NextDouble() < pDropoffsCar) {
                int nPassengers;
                Dictionary<Flight, int> dropoffPassengers = GetDropoffPassengers(5, out nPassengers);
                if (nPassengers > 0) {
                    // The car is set up for inbound drop-off with exactly the reserved passenger
                    // count and registered as a drop-off before it is queued.
                    RequestVehicle(
                        ObjectPool.current.Fetch<Vehicle>(
                            RandomInstance.rand.NextDouble() < 0 ? "Vehicles/Passenger Taxi" : "Vehicles/Passenger Vehicle", false,
                            configure: (vehicle) => {
                                vehicle.description = "pax";
                                vehicle.initialState = BaseAgent.State.InboundDropoff;
                                vehicle.Capacity = nPassengers;
                                vehicle.currentCapacity = nPassengers;
                                vehicle.dropoffPassengers = dropoffPassengers;
                                OnInboundDropoffArriving(vehicle);
                            }
                        )
                    );
                }
            }
        }
    }

    void EnqueueBuses() {
        // Every bus_interval minutes, queues tech_nBuses buses with tech_busCapacity seats each.
        if (GameTimer.Minute >= next_bus_at) {
            next_bus_at = GameTimer.Minute + bus_interval;
            for (int i = 0; i < tech_nBuses; i++) {
                RequestVehicle(
                    ObjectPool.current.Fetch<Vehicle>(
                        "Vehicles/Passenger Bus", false,
                        configure: (vehicle) => {
                            vehicle.description = "pax";
                            vehicle.initialState = BaseAgent.State.InboundDropoff;
                            vehicle.Capacity = tech_busCapacity;
                            OnInboundDropoffArriving(vehicle);
                        }
                    )
                );
            }
        }
    }

    /// <summary>
    /// Fills capacity from today's flights in schedule order, skipping flights that are canceled,
    /// departing or have no passengers requiring spawn, and adds each taken count to
    /// nDepartingPendingSpawn. With capacity 5, a flight needing 3 takes 3 and the next flight
    /// needing 4 takes the remaining 2, so nObtained is 5.
    /// </summary>
    public Dictionary<Flight, int> GetDropoffPassengers(int capacity, out int nObtained) {
        Dictionary<Flight, int> passengers = new Dictionary<Flight, int>();
        int remaining = capacity;
        foreach (Flight flight in Game.current.flightScheduler.Today) {
            if (!flight.Canceled && !flight.Departing && flight.nDepartingRequiringSpawn > 0) {
                int nTaken = Mathf.Clamp(flight.nDepartingRequiringSpawn, 1, remaining);
                passengers[flight] = nTaken;
                remaining -= nTaken;
                flight.nDepartingPendingSpawn += nTaken;
                if (remaining == 0) {
                    break;
                }
            }
        }
        nObtained = capacity - remaining;
        return passengers;
    }

    private void SpawnTheQueue() {
        if (one) {
            return;
        }

        // Releases at most one vehicle per t_spawnCooldown game seconds. The head is peeked first,
        // so it stays queued when no spawn node is free; the timer is still reset then, so the
        // next try waits a full cooldown.
        if (t_spawned + t_spawnCooldown < GameTimer.Second && queue.Count > 0) {

            Vehicle vehicle = queue.Peek().Value;
            RoadNode node = instance.AvailableSpawnNode;
            if (node == null) {
                t_spawned = GameTimer.Second;
                return;
            }
            queue.Dequeue();

            t_spawned = GameTimer.Second;
            // The vehicle is placed on the node, activated with a zero forward vector and sent
            // OnSpawn; a receiver for that message is optional.
            vehicle.transform.position = node.transform.position;
            vehicle.gameObject.SetActive(true);
            vehicle.vm.Forward = Vector2.zero;
            vehicle.SendMessage("OnSpawn", SendMessageOptions.DontRequireReceiver);
            if (spawnOneVehicle) {
                one = true;
            }
        }
    }

    private void SpawnAircraft(Flight flight) {
        // Only unspawned, uncanceled flights whose aircraft spawn time has come are handled; the
        // delay is applied once, guarded by DelayedArrival.
        if (!flight.Spawned && !flight.Canceled && flight.bTimeToSpawnAircraft && spawnAircraft) {

            if (!flight.DelayedArrival && flight.isDelayed) {
                flight.SetDelayed();
                Debug.Log("航班延误……");
            }

            bool bRequest = false;
            // The validator reports whether the flight is ready and, through bRequest, whether it
            // should be dropped. Once a runway is selected the aircraft is spawned, and failing to
            // lock the runway or gate cancels the flight.
            if (flight.validator.shouldValidateReadyForSpawn(flight, out bRequest)) {
                if (flight.validator.SelectRunway(flight)) {
                    flight.SpawnAircraft();

                    if (flight.validator.OnSpawn(flight.gate, flight.aircraft)) {
                        Debug.Log($"<b><color=green>航班确认:</color></b>{flight.validator.attempts}尝试(s),{flight.validator.reason}");
                    } else {
                        Debug.Log($"<b><color=red>降落航班[1]:</color></b>{flight.validator.attempts} attempt(s), failed to lock runway or gate");
                        flight.Cancel();
                    }
                }
            }

            // A set bRequest cancels the flight whatever the outcome above.
            if (bRequest) {
                Debug.Log($"<b><color=red>降落航班[2]:</color></b>{flight.validator.attempts}尝试(s),{flight.validator.reason}");
                Debug.Log("预期到达：" + flight.arrivalTime);

                flight.Cancel();
            }
        }
    }

    void RequestDebugVehicle() {
        // Queues a single debug vehicle that starts in the Leaving state.
        RequestVehicle(
            ObjectPool.current.Fetch<Vehicle>(
                "Vehicles/PassengerVehicle1", false,
                configure: (vehicle) => {
                    vehicle.description = "debug";
                    vehicle.initialState = BaseAgent.State.Leaving;
                }
            )
        );
    }
}
