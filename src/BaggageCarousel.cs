/*
 * Runs a baggage claim carousel. Luggage handed to OnLuggageArrived is parented to the carousel
 * and placed on a closed loop of waypoints. While any bags are present, Update keeps a coroutine
 * running that moves the bags along the loop, drops pooled bags, marks expired bags as lost and
 * jiggles the carousel. Passengers whose flight reserved this carousel take their own bag through
 * Ready_FixedUpdate and GetBag. The loop is built in Awake and rotated in Start, so both must run
 * before any bag arrives. The id is assigned on construction and saved through GetData and
 * ReturnData.
 */
using Agent;
using UnityEngine;
using System.Collections.Generic;
using System.Collections;
using System;
using System.Linq;

public class BaggageCarousel : SmartObject
{
	/// <summary>
	/// Save snapshot for this carousel; GetData fills it and ReturnData copies id and bags back
	/// onto the carousel.
	/// </summary>
	protected class BaggageCarouselData : SmartObjectData
	{
		public int id;
		public List<Luggage> bags;
		public BaggageCarouselData() { }
	}

	public NetworkAttachable connection;
	private int transitionInterval = 15;
	/// <summary>
	/// Minutes after a bag's available_at before MainAnimation marks it lost; for example, a bag
	/// with available_at 500 is lost once the minute passes 620.
	/// </summary>
	private int maxDuration = 120;
	/// <summary>
	/// Set by Reserve to the game minute at which a flight claimed this carousel.
	/// </summary>
	public int lastReservedAt;
	public List<Luggage> bags = new List<Luggage>();
	
	[NonSerialized]
	private List<Vector2> path = new List<Vector2>();
	private int id;
	/// <summary>
	/// Captured when the coroutine starts and restored when the motor stops, which undoes the
	/// per-frame wiggle.
	/// </summary>
	private Vector3 defaultPosition;
	[NonSerialized]
	private Coroutine animation;
	[NonSerialized]
	private GameObject txtObject;

	/// <summary>
	/// Label text shown by the object built in Start: a fixed prefix followed by the id.
	/// </summary>
	public string name { get { return "包裹" + id; } }

	public override object GetData(object obj = null)
	{
		BaggageCarouselData data;
		if (obj == null)
			data = new BaggageCarouselData();
		else
			data = obj as BaggageCarouselData;

		data = base.GetData(data) as BaggageCarouselData;
		data.id = id;
		// Stores a reference to the live list rather than a copy, so later changes to bags also
		// appear in this snapshot.
		data.bags = bags;
		return data;
	}
	
	public override void ReturnData(object obj)
	{
		base.ReturnData(obj);
		BaggageCarouselData data = obj as BaggageCarouselData;
		id = data.id;
		bags = data.bags;
	}

	public override bool IsFunctional(bool realtime = false)
	{
		// Returns the cached result unless realtime is requested; a null cache forces the check to
		// run.
		if (!realtime && FunctionalErrors != null)
			return FunctionalErrors.Count == 0;
		
		FunctionalErrors = new List<string>();
		
		// Every covered tile must lie in a baggage-claim zone; the break adds the error only once,
		// at the first failing tile.
		foreach (Vector2 offset in CoveredGameTiles())
		{
			if (Zone.FindAt(offset) == null || Zone.FindAt(offset).type != Zone.ZoneType.BaggageClaim)
			{
				FunctionalErrors.Add("需要行李区。");
				break;
			}
		}
		return FunctionalErrors.Count == 0;
	}

	// Make relative path
	protected override void Awake()
	{
		base.Awake();

		path.Add(new Vector2(1f, 1f));
		path.Add(new Vector2(1.469f, 0.75f));
		path.Add(new Vector2(2f, 0.7f));
		path.Add(new Vector2(3.38f, 0.7f));
		path.Add(new Vector2(4f, 0.875f));
		path.Add(new Vector2(4.435f, 1.43f));
		path.Add(new Vector2(4.35f, 2.1f));
		path.Add(new Vector2(3.67f, 2.52f));
		path.Add(new Vector2(1.44f, 2.52f));
		path.Add(new Vector2(0.884f, 2.295f));
		path.Add(new Vector2(0.525f, 1.643f));
		path.Add(new Vector2(0.8f, 1f));

		connection = GetComponent<NetworkAttachable>();
	}

	// Update the path again
	protected override void Start()
	{
		base.Start();
		
		txtObject = new GameObject();
		TMPro.TextMeshPro t = txtObject.AddComponent<TMPro.TextMeshPro>();
		t.anchor = TMPro.TMP_Compatibility.AnchorPositions.Center;
		t.text = name;
		t.color = Color.white;
		t.fontSize = 4f;
		txtObject.GetComponent<Renderer>().sortingLayerName = "Default";
		t.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 1f);
		t.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 0.5f);
		// Puts the label just inside the lower-left corner of the sprite bounds, then parents it
		// so it moves with the carousel.
		txtObject.transform.position = gameObject.GetComponent<SpriteRenderer>().bounds.min + new Vector3(0.15f, 0.2f, 0f);
		txtObject.transform.SetParent(gameObject.transform);
		
		PlaceableObject placeable = GetComponent<PlaceableObject>();
		// For left or right facing, each point is rotated 90° about the origin, (x,y)→(-y,x), then
		// shifted 3 along x; for example (1,1) becomes (-1,1) and then (2,1).
		if (placeable.facing == PlaceableObject.Orientation.Left || placeable.facing == PlaceableObject.Orientation.Right)
		{
			for (int i = 0; i < path.Count; i++)
			{
				Vector2 tmp = Quaternion.Euler(new Vector3(0f, 0f, 90f)) * path[i];
				tmp += new Vector2(3f, 0f);
				path[i] = tmp;
			}
		}
	}
	
	public override void OnConstructionComplete()
	{
		base.OnConstructionComplete();
		
		// An id of 0 means unassigned, so ids restored from a save are kept.
		if (id == 0)
			id = FindNextID();
	}
	
	private int FindNextID()
	{
		// makes a list of all IDs that have been taken
		int[] taken = ObjectCache.instance.FilterSmartObjects(typeof(BaggageCarousel)).Select(e=>(e as BaggageCarousel).id).ToArray();
		// Returns the smallest positive id not yet used; for example, taken {1,2,4} gives 3. The
		// loop always ends because the taken set is finite.
		for (int i = 1; ; i++) 
		{
			if (!taken.Contains(i))
				return i; // pick the first one not taken
		}
	}
	
	protected override void Update()
	{
		base.Update();
		
		// The motor only changes state on transitions: it starts when bags appear and stops when
		// the list empties.
		if (animation == null && bags.Count > 0)
			SetMotor(true);
		else if (animation != null && bags.Count == 0)
			SetMotor(false);
	}
	
	private void SetMotor(bool enabled)
	{
		if (enabled)
		{
			GetComponent<SpriteRenderer>().color = new Color(0.8f, 0.8f, 1f);
			animation = StartCoroutine(MainAnimation());
			AkSoundEngine.PostEvent("BC_Running", gameObject); 			
		}
		else
		{
			AkSoundEngine.PostEvent("BC_Stop", gameObject);
			GetComponent<SpriteRenderer>().color = Color.white;
			StopCoroutine(animation);
			animation = null;
			transform.position = defaultPosition;
		}
	}
	
	public void Reserve(Flight flight)
	{
		flight.carousel = this;
		lastReservedAt = GameTimer.Minute;
	}

	public void OnLuggageArrived(Luggage luggage)
	{
		bags.Add(luggage);
		luggage.renderer.enabled = true;
		luggage.renderer.sortingOrder = 32000;
		// Random.Range with int bounds excludes the upper bound, so the bag becomes collectable 1
		// to 5 minutes from now.
		luggage.available_at = GameTimer.Minute + UnityEngine.Random.Range(1, 6);
		luggage.transform.parent = transform;
		// The bag is now a child of the carousel, so path[0] is applied as a local position at the
		// start of the loop.
		luggage.transform.localPosition = path[0];
		if (luggage.collider != null)
			luggage.collider.enabled = true;
	}
	
	protected override void OnDestroy()
	{
		// Skipped while the game is quitting; otherwise any bags still on the carousel are marked
		// lost.
		if (Game.isQuitting)
			return;
		
		base.OnDestroy();
		bags.ForEach(delegate(Luggage e) { 
			e.SetLost("BaggageCarousel destroyed"); 
		});
	}
	
	public override string Inspect(GameObject tab)
	{
		string value = "准备包裹：" + bags.Count;
		// Counts every luggage object in the scene that is moving toward this carousel's network
		// connection.
		value += "\nInbound: " + GameObject.FindObjectsOfType<Luggage>().ToList().FindAll(delegate(Luggage e) { return e.state == Luggage.State.MoveToCarousel && e.destination == connection; }).Count;
		return value;
	}
	
	public override bool IsAvailable(Passenger agent)
	{
		if (!base.IsAvailable(agent))
			return false;

		// Only passengers whose flight reserved this carousel can use it.
		if (agent.flight == null || agent.flight.carousel != this)
			return false;

		return true;
	}
	
	protected override bool Ready_FixedUpdate(Passenger cur)
	{
		base.Ready_FixedUpdate(cur);

		bool E_NOTFOUND = false;

		// The && means GetBag is only tried once t_start for this passenger exceeds 60, so
		// E_NOTFOUND can only be set after that point. It is set when the passenger has no flight
		// or checked no bags, and the need then ends in failure.
		if (t_start[cur] > 60 && GetBag(cur, ref E_NOTFOUND))
		{
			cur.needs.Disable<Needs.GetBags>();
			cur.satisfaction.Succeed<Needs.GetBags>();
			return true;
		}
		else if (E_NOTFOUND)
		{
			cur.needs.Disable<Needs.GetBags>();
			cur.satisfaction.Fail<Needs.GetBags>();
			return true;
		}
		return false;
	}
	
	/// <summary>
	/// Hands over a specific bag without checking its owner or availability time.
	/// </summary>
	public void GetBag(Passenger agent, Luggage bag)
	{
		bags.Remove(bag);
		
		agent.GrabObject(bag.prefab, true);
		bag.state = Luggage.State.AfterCarousel;
		bag.destination = null;
		AkSoundEngine.PostEvent("BC_TakeBag", gameObject);
	}
	
	// Returns true if the bag was successfully retrieved.
	public bool GetBag(Passenger agent, ref bool E_NOTFOUND)
	{
		// Missing flight or no checked bags is final and is reported through E_NOTFOUND. Returning
		// false without the flag means the bag is not ready yet, so the passenger keeps waiting.
		if (agent.flight == null || !agent.hasCheckedBags)
		{
			E_NOTFOUND = true;
			return false;
		}

		for (int i = 0; i < bags.Count; i++)
		{
			Luggage bag = bags[i];
			// Takes the first bag that belongs to this passenger and whose available_at has
			// passed. Returning right after the Remove keeps the index loop from running over the
			// changed list.
			if ( bag.passenger == agent && bag.available_at <= GameTimer.Minute)
			{
				bags.Remove(bag);
				
				agent.GrabObject(bag.prefab, true);
				bag.state = Luggage.State.AfterCarousel;
				bag.destination = null;
				AkSoundEngine.PostEvent("BC_TakeBag", gameObject);
				return true;
			}
		}
		return false;
	}

	private IEnumerator MainAnimation()
	{
		float smoothness = 0.1f;
		float wiggle = 0.001f;

		defaultPosition = transform.position;

		while (true)
		{		
			// Walks the list backwards so that removing entries does not skip the bag after a
			// removed one.
			for (int i = bags.Count - 1; i >= 0; i--)
			{
				Luggage bag = bags[i];
				if (bag != null)
				{
					// A pooled prefab is removed without being marked lost; a bag left unclaimed
					// longer than maxDuration is removed and marked lost.
					if (bag.prefab.isPooled)
					{
						bags.Remove(bag);
					}
					else if (bag.available_at + maxDuration < GameTimer.Minute)
					{
						bags.Remove(bag);
						bag.SetLost("expired @ carousel");
					}
					else
					{
						bag.UpdatePosition(path, smoothness, 0.35f);
					}
				}
			}

			// Each frame the carousel is offset from defaultPosition by up to ±0.001 on x and y.
			transform.position = defaultPosition + new Vector3 (
				UnityEngine.Random.Range(-wiggle, wiggle),
				UnityEngine.Random.Range(-wiggle, wiggle), 
				0f);
			
			// Yields once per frame, so each pass of the loop is one animation step.
			yield return null;
		}
	}
}
