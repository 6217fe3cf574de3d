using System;
using System.Collections.Generic;
using UnityEngine;
using Agent;
using Random = UnityEngine.Random;
using Newtonsoft.Json;

/// <summary>
/// Note that luggage is pooled. Be very careful with OnEnable and OnDisable. Behaviours like passenger/destination
/// may be set already.
/// </summary>
public class Luggage : MonoBehaviour, IJsonSaveable {
	
	public State state;
	public Passenger passenger;
	public Flight flight;
	public NetworkAttachable destination;
	
	[NonSerialized]
	public NetworkMovement mm;
	[NonSerialized]
	public Prefab prefab;
	[NonSerialized]
	public SpriteRenderer renderer;
	[NonSerialized]
	public BoxCollider2D collider;
	[NonSerialized]
	public LuggageUtility smartObject;

	public int available_at;

	int waypointIndex;
	Vector2 waypoint;
	Sprite frontBag;
	Sprite leftBag;
	Sprite oldsprite;

	static bool FORCE_MIXED_MODE = false;

	GameObject IJsonSaveable.gameObject => gameObject;

	private class Data1 {
		public State state;
		public Passenger passenger;
		public Flight flight;
		public string sprite_name;
		public NetworkAttachable destination;
	}

	private class Data2 : Data1 {
		public Vector2 start;
		public Vector2 target;
		public Vector2 offset;
	}

	/// <summary>
	/// Compares the game minute to available_at; OnPool resets it to 0, so a fresh bag is available
	/// at once.
	/// </summary>
	public bool isAvailable => GameTimer.Minute >= available_at;

	/// <summary>
	/// CheckedPending is in neither group, and neither are AgentArrivalVisible, AgentArrivalPending
	/// or AgentArrivalUtility.
	/// </summary>
	public bool isDeparture { get { return (state == State.AgentDeparture || state == State.Checked || state == State.MoveToRouter || state == State.ReadyRouter || state == State.AfterRouter); } }
	public bool isArrival { get { return (state == State.AgentArrival || state == State.MoveToCarousel || state == State.ReadyCarousel || state == State.AfterCarousel); } }	

	public enum State {
		Carryon = 0,
		AgentDeparture = 1,
		Checked = 2,
		CheckedPending = 3,
		MoveToRouter = 4,
		ReadyRouter = 5,
		AfterRouter = 6,
		AgentArrival = 7,
		AgentArrivalVisible = 8,    // visible, ready to be collected
		AgentArrivalPending = 9,
		MoveToCarousel = 10,    // visible and moving on a conveyor
		ReadyCarousel = 11, // visible but has no path, will wait until something comes by
		AfterCarousel = 12,
		AgentArrivalUtility = 13
	}

	// ------------------------------------------------------------------------
	public string Inspect(GameObject tab)
	{
		return "状态：" + state + "\n"
			+ "Passenger: " + (passenger != null) + "\n"
			+ "GamePos: " + Game.current.WorldToGameCoords(transform.position)  + "\n"
			+ "GamePos: " + Game.current.WorldToGameCoords(transform.position)  + "\n"
			+ "Flight: " + (flight != null);
	}

	/// <summary>
	/// JsonSaveable stuff
	/// </summary>
	public object GetData(object obj = null)
	{
		// A bag in motion on a conveyor saves its endpoints and offset too, so loading can restart
		// the move.
		if (mm != null) {
			return new Data2() {
				state = state,
				passenger = passenger,
				flight = flight,
				sprite_name = GetComponent<SpriteRenderer>().sprite.name,
				start = mm.startEndpoint.position,
				target = mm.targetEndpoint.position,
				destination = destination,
				offset = mm.offset,
			};
		} else {
			return new Data1 {
				state = state,
				passenger = passenger,
				flight = flight,
				destination = destination,
				sprite_name = GetComponent<SpriteRenderer>().sprite.name,
			};
		}
	}

	/// <summary>
	/// JsonSaveable stuff
	/// </summary>
	public void ReturnData(object obj)
	{
		// Fields shared by both shapes are restored at once. The conveyor restart is put off
		// because endpoints do not exist yet.
		Data1 baseData = obj as Data1;

		state = baseData.state;
		passenger = baseData.passenger;
		flight = baseData.flight;
		destination = baseData.destination;
		renderer.sprite = SpriteManager.Get(baseData.sprite_name);

		if (obj is Data2 data2) {
			// post config so the endpoints exist
			GameSerializer.postConfigureHooks.Add(() =>
			{
				// Endpoints are looked up by saved position. If either is gone, the bag stays put
				// in its saved state.
				NetworkAttachable.Endpoint start = Game.current.c2.endpoints.ContainsKey(data2.start) ? Game.current.c2.endpoints[data2.start] : null;
				NetworkAttachable.Endpoint target = Game.current.c2.endpoints.ContainsKey(data2.target) ? Game.current.c2.endpoints[data2.target] : null;
				if (start != null && target != null) {
					StartConveyor(start, target);
					
					// mm gets set in StartConveyor. set offset after that
					mm.offset = data2.offset;
				}
			});
		}
	}

	// ------------------------------------------------------------------------
	public void OnSpawn()
	{
		Game.current.objects.Add (this.gameObject);

		// if the passenger was checked in but we are not because we were off
		// screen, or if we are an arrival luggage here but the passenger is
		// coming so we should hide, deal with that case
		if (state == State.Checked || state == State.ReadyRouter || state == State.AgentArrival || state == State.AgentArrivalPending) {
			// These states mean the bag is held out of sight, either checked in or waiting on its
			// passenger.
			renderer.enabled = false;
		}
		if ( state == State.AgentArrivalUtility) {
			smartObject.enabled = true;
		}

		if (flight != null) {
			// A pooled bag may already carry its flight, so it re-registers here; OnPool removes
			// it.
			flight.luggage.Add (this);
		}
    }

	// ------------------------------------------------------------------------
	public void OnPool()
    {
		Game.current.objects.Remove(gameObject);
		available_at = 0;
		waypointIndex = 0;
		waypoint = Vector2.zero;

		// ensure we don't have an open reference to our passenger
		if (passenger != null) {
			// References to the passenger are removed both ways before clearing, so a pooled bag
			// leaves nothing behind.
			if (passenger.carriedItems.Contains(prefab)) {
				passenger.DropObject(prefab, true);
			}
			passenger.checkedBags.Remove(this);
		}
		if (flight != null) {
			flight.luggage.Remove(this);
		}

		passenger = null;
		flight = null;
		mm = null;
    }
	
	void Awake()
    {
		prefab = GetComponent<Prefab>();
        renderer = GetComponent<SpriteRenderer>();
        collider = GetComponent<BoxCollider2D>();
        smartObject = GetComponent<LuggageUtility>();
        // Runs once per pooled object, so the random sprite stays across reuses until a load
        // replaces it.
        renderer.sprite = SpriteManager.Get(Util.GetRandomBaggageSprite(false, "Front"));
        renderer.sortingLayerName = "Entities";
        renderer.sortingOrder = 32000;
        transform.localScale = new Vector3(1f,1f,1f);
    }

	void Start()
	{
		// The front and left variants come from the current sprite name; a sprite loaded later
		// does not refresh them.
		frontBag = SpriteManager.Get(Util.ChangeBag(renderer.sprite.name,"Front"));
        leftBag = SpriteManager.Get(Util.ChangeBag(renderer.sprite.name,"Left"));
	}

	void Update()
	{
		// A bag whose passenger is gone is counted lost once its flight departs or is cancelled.
		if (passenger == null  && flight != null) {
			if (flight.Departed || flight.Canceled) {
				SetLost("passenger/flight are despawned");
			}
		}
	}

    /// <summary>
    /// Attempts to find a suitable consumer endpoint from the perspective of "connection" (the producer endpoint 
    /// that this luggage originated from). This can be __any__ random endpoint from the belt graph.
    /// </summary>
    /// <returns></returns>
    public NetworkAttachable.Endpoint FindConsumer(NetworkAttachable connection)
    {
        if (connection.producer == null) {
			Debug.LogError("FindConsumer on connection=" + connection.gameObject.name + " has no producer.");
			return null;
		}
        // this conveyor is ready to go
		if (connection.producer.isActive) {

            // If we find ourselves trying to send checked luggage to the
            // domestic-only carousel, gently nudge it to swing over
            // by pretending that it does not go to the other carousel.
            if (!FORCE_MIXED_MODE || Random.Range(0,10) < 5) { 
                // try to find an available carousel slot
                foreach (NetworkAttachable.Endpoint e in connection.producer.graph.connectedEndpoints)
                {
                    // Returns the first matching consumer in graph order, not a random one.
                    if (e.isConsumer && e.instance.station.OutdoorConsumerCapable())
                    {
                        return e;
                    }
                }
            }
		}
		//didn't find a place to conveyor, wait
		return null;
	}

    /// <summary>
    /// This luggage just walked up to a router (ie. producer?) and is trying to be "checked in"
    /// </summary>
    /// <param name="connection"></param>
	public void Check(NetworkAttachable connection)
	{
		NetworkAttachable.Endpoint consumer = FindConsumer(connection);
		if (consumer != null) {
			StartConveyor(connection.producer, consumer);
			// Only set after StartConveyor, which creates mm.
			mm.resetPosition = true;
		}
		else {
			// With no consumer, the bag remembers the router and hides until a later retry.
			destination = connection;
			state = State.Checked;
            renderer.enabled = false;
		}
	}

	public void StartConveyor(NetworkAttachable.Endpoint a, NetworkAttachable.Endpoint b)
	{
		// Set up network movement, only position matters
		mm = gameObject.AddComponent<NetworkMovement>();
		mm.onArrival = (NetworkAttachable.Endpoint e) => OnArrival(e);
		mm.onArrivalFailure = (NetworkAttachable.Endpoint e) => OnArrivalFailure(e);
		mm.startEndpoint = a;
		mm.targetEndpoint = b;
		
		// move based on source
		state = (b.instance.producer != null) ? State.MoveToRouter : State.MoveToCarousel;
		destination = b.instance;
		transform.localScale = Vector3.one;
	}

	// ------------------------------------------------------------------------
	private void OnArrival(NetworkAttachable.Endpoint e)
	{
		transform.localScale = new Vector3(1f,1f,1f);
		// The NetworkMovement component is released here, which also marks the bag as no longer on
		// a conveyor for saving.
		mm = null;
		if (state == State.MoveToRouter) {
			state = State.ReadyRouter;
		}
		else {
			state = State.ReadyCarousel;
			e.instance.GetComponent<BaggageCarousel>().OnLuggageArrived(this);
		}
	}

	// ------------------------------------------------------------------------
	private void OnArrivalFailure(NetworkAttachable.Endpoint e)
	{
		mm = null;
        SetLost("no conveyor path");
    }

    /// <summary>
    /// Counts the loss in today's report and returns the object to the pool, so no code should
    /// touch this bag after the call.
    /// </summary>
    public void SetLost(string reason = null) {
    	if (Debug.isDebugBuild) { Debug.Log("失踪行李：" + reason); }
		if (passenger != null) {
			passenger.nLostBags += 1;
			passenger.satisfaction.Fail<Needs.GetBags>();
			passenger.satisfaction.Fail<Needs.CheckBags>();
		}
		Game.current.TodaysReportData().LuggageLost += 1;
		ObjectPool.current.Dispose(gameObject);
	}

	// ------------------------------------------------------------------------
	public void SetSuccess()
	{
		Game.current.TodaysReportData().LuggageSucceeded += 1;
		ObjectPool.current.Dispose(gameObject);
	}

	public void OnMovement(Vector2 directionVector)
	{
        // Dominant axis only, matching the four-way sprite choice below.
        if (Mathf.Abs(directionVector.y) > Mathf.Abs(directionVector.x)) { directionVector.x = 0f; } else { directionVector.y = 0f; }
		// Kept so the sprite can be restored if the chosen variant failed to load.
		oldsprite = renderer.sprite;
		
		if (renderer != null) {
			if (directionVector.x > 0f)
				renderer.sprite = frontBag;
			if (directionVector.x < 0f)
				renderer.sprite = frontBag;
			if (directionVector.y > 0f)
				renderer.sprite = leftBag;
			if (directionVector.y < 0f)
				renderer.sprite = leftBag;
			if (renderer.sprite == null)
				renderer.sprite = oldsprite;
				
			if (renderer.sprite == leftBag) { transform.localPosition = new Vector3(0.25f,0.25f); } else { transform.localPosition = new Vector3(0f,0.18f); }
		}
	}

    public void UpdatePosition(List<Vector2> path, float smoothness = 0.1f, float speed = 0.35f)
    {
        // Calls for a new waypoint if 1st waypoint or reaching very close to previous one.
        if (waypoint == Vector2.zero || Vector2.Distance(transform.localPosition, waypoint) <= smoothness)
        {
			// Wraps to index 0 after the last point, so the bag loops the path. The first pick is
			// index 1, because the index starts at 0 and is incremented before use.
			waypointIndex = (waypointIndex + 1) % path.Count;
            // Randomize waypoint a bit to make luggage not stack on top of each other
            waypoint = path[waypointIndex] + (new Vector2(Random.Range(-0.1f, 0.1f), Random.Range(-0.1f, 0.1f)));
        }

        // Move toward the waypoint.
        transform.localPosition = Vector2.MoveTowards(transform.localPosition, waypoint, speed * GameTimer.tick);
    }
}
