/*
 * Defines a placeable map object that ties sprites, collider, markers and map cost cells to one
 * GameObject across build, rotation, construction, save and demolition. Awake prepares renderers,
 * collider and depth sorting, and registers the object with the game. OnValidPlacement then
 * computes the footprint and adds cost and occupancy to the map grid, and OnDestroy removes the
 * same amounts from the same footprint cells. Rotation always goes through SetFacing, so the
 * sprites, the marker set, the collider and OddRotation stay consistent with `facing`. GetData and
 * ReturnData save and restore state, and ReturnData replays facing, placement and construction
 * state in that order.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Collections.Generic;
using System;
using Newtonsoft.Json;

/// <summary>
/// Serves as both a MonoBehaviour and an IJsonSaveable, so the explicit gameObject property at the
/// end satisfies the interface.
/// </summary>
public class PlaceableObject : MonoBehaviour, IJsonSaveable {

	public enum PlacementSoundType {
		OBJ_Place_Generic,
		OBJ_Place_Generic_Large,
		OBJ_Place_Ceramic,
		OBJ_Furniture_Place,
		OBJ_AirplaneGate_Place,
		OBJ_Place_ATM,
		OBJ_Place_MetalDetector,
		OBJ_Place_GarbageBin,
		OBJ_CounterTopItem_Place,
		OBJ_Place_RunWay,
		OBJ_Place_WindSock
	}

	[HideInInspector] public bool isCircled;
	[HideInInspector] public Color circleColor = Color.white;
	[HideInInspector] public float circleRadius = 0.5f;
	/// <summary>
	/// Created lazily by DisplayCircle on the first frame that isCircled is true, and then reused.
	/// </summary>
	[HideInInspector] Vectrosity.VectorLine circle_vl;
	[HideInInspector] public SmartObject smartObj;
	public bool isDestroyable = true;

	public bool
		Hidden;
	public double
		CreatePrice,
		HourlyPrice;
	public string description;
	[NonSerialized] public string MyZeroAllocName; // If this object is prefab, cache the original name for saved data.
	public PlacementSoundType PlacementSound;
	public float constructionDuration;
	/// <summary>
	/// Each listed group blocks placement; FormattedNotableProperties turns several of them into
	/// player-facing requirements.
	/// </summary>
	public GroupType[] BlockedBy;
	public int snapToGridSize = 1;
	public enum ConstructionType {
		None,
		Small,
		Piecewise
	}
	public ConstructionType constructionType = ConstructionType.Small;
	public enum ConstructionState {
		Planned,
		Construction,
		Finished,
		PendingDelete
	}
	[HideInInspector] public ConstructionState constructionState = ConstructionState.Finished;

	public enum GroupType {
		Wall,
		StaticObject,
		Outdoors,
		Indoors,
		SecureArea,
		NonSecureArea,
		UtilityNetworkProducer,
		UtilityNetworkConsumer,
		OnSurface,
		AttachToWall,
		NotGarbageZone,
		NotDriveable,
		Road,
		Nonramp,
		RunwayUpgrade,
		Driveable,
		None,
		Countertop,
		TutorialVisible,
		Foilage,
		NotDeliveriesZone,
		InvalidDoorPosition,
	}
	public enum RotateType {
		Type0,    // Front
		Type1,    // Front, Back Left
		Type2,    // Front, Left
		Type3,    // DONT USE
		None
	}
	public enum Orientation {
		Front,
		Back,
		Left,
		Right,
	}

	public List<GroupType> Properties = new List<GroupType>();

	[Header("Advanced Settings")]
	[Space(10)] public int width;
	public int height;
	[Tooltip("Type0 - Front\nType1 - Front, Back Left\nType2 - Front, Left\nType3 - DONT USE\nNone - No rotation allowed")]
	public RotateType rotateType;
	[HideInInspector] public Orientation facing;
	public List<Marker> frontMarkers = new List<Marker>();
	public List<Marker> backMarkers = new List<Marker>();
	public List<Marker> leftMarkers = new List<Marker>();

	public Sprite IconSprite;
	public List<Sprite> frontSprites = new List<Sprite>();
	public List<Sprite> backSprites = new List<Sprite>();
	public List<Sprite> leftSprites = new List<Sprite>();
	/// <summary>
	/// Holds the root SpriteRenderer, if any, followed by one per child layer; index i pairs with
	/// frontSprites[i], backSprites[i] and leftSprites[i].
	/// </summary>
	List<SpriteRenderer> sprite_renderers = new List<SpriteRenderer>();

	[NonSerialized] public PlaceableObject upgradedObject;

	[NonSerialized] public BoxCollider2D collider;
	[NonSerialized] public SpriteRenderer renderer;
	[NonSerialized] public DepthSortByY depth_sorting;
	/// <summary>
	/// Set by SetFootprintRect; footprintV2 lists its cells, which are the cells where
	/// OnValidPlacement adds map cost and OnDestroy removes it.
	/// </summary>
	[HideInInspector] public Rect footprint;
	[HideInInspector] public List<Vector2> footprintV2;
	[HideInInspector] public FlowFieldSet ff;

	/// <summary>
	/// Each function returns null when destruction is allowed; any non-null result hides the
	/// destroy button in InspectActivate.
	/// </summary>
	[NonSerialized] public List<Func<string>> destructValidations = new List<Func<string>>();
	[HideInInspector] public List<string> Errors = new List<string>();
	[HideInInspector] public Vector3 OriginalPosition;

	/// <summary>
	/// Markers() overwrites this with the name of the marker list it chose.
	/// </summary>
	[NonSerialized] public string markerFieldName = "frontMarkers";

	Game _game;
	/// <summary>
	/// Guards SetupRenderers so that child layers are created only once, even though both Awake and
	/// OnDrawGizmos call it.
	/// </summary>
	bool renderers = false;
	[HideInInspector] public Orientation CurrentSpriteFacing;
	[HideInInspector] public Vector3 CurrentLiteralRotation;
	[HideInInspector] public bool CurrentNegativeScale;

	public List<RequiredMaterialSet> RequiredConstructionMaterials = new List<RequiredMaterialSet>();
	/// <summary>
	/// Built on the first GetPossibleMarkers call from whatever Markers() returned then, and never
	/// rebuilt afterwards.
	/// </summary>
	Dictionary<Marker.ReceiverType, List<Marker>> markersByType;

	/// <summary>
	/// Called every frame from Update. On the first circled frame it creates a line with room for
	/// 300 points and puts it on the UI layer at order 32000 so it draws above the map. Every
	/// circled frame after that redraws the circle at circleRadius and circleColor around Center().
	/// Clearing isCircled only deactivates the line and keeps it for reuse.
	/// </summary>
	public void DisplayCircle() {
		if (isCircled && circle_vl == null) {
			circle_vl = new Vectrosity.VectorLine("Placeable Circle", new List<Vector3>(300), 2);
			circle_vl.MakeCircle(Center(), 0.75f, 75);
			circle_vl.active = true;
			circle_vl.color = Color.white;
			circle_vl.Draw3DAuto();
			circle_vl.rectTransform.gameObject.GetComponent<MeshRenderer>().sortingLayerName = "UI";
			circle_vl.rectTransform.gameObject.GetComponent<MeshRenderer>().sortingOrder = 32000;
		}
		if (isCircled) {
			circle_vl.MakeCircle(Center(), circleRadius, 75);
			circle_vl.active = true;
			circle_vl.color = circleColor;
			circle_vl.Draw3DAuto();
		} else if (circle_vl != null) {
			if (circle_vl.active) {
				circle_vl.active = false;
			}
		}
	}

	void Update() {
		DisplayCircle();
	}

	/// <summary>
	/// Each entry in BlockedBy is read as a restriction stated from the other side. For example,
	/// being blocked by Indoors yields "Outdoors only", and being blocked by NonSecureArea yields
	/// "Must be placed in a secure area".
	/// </summary>
	public string FormattedNotableProperties() {
		string results = string.Empty;
		foreach (GroupType t in BlockedBy) {
			if (t == GroupType.UtilityNetworkConsumer || t == GroupType.UtilityNetworkProducer) {
				results += "\n  ● Requires connection to the utility network";
			}
			if (t == GroupType.NonSecureArea) {
				results += "\n  ● Must be placed in a secure area";
			}
			if (t == GroupType.Indoors) {
				results += "\n  ● Outdoors only";
			}
			if (t == GroupType.Outdoors) {
				results += "\n  ● Indoors only";
			}
			if (t == GroupType.NotGarbageZone) {
				results += "\n  ● Must be placed in a Garbage Zone";
			}
		}
		if (ContainsProperty(GroupType.RunwayUpgrade)) {
			RunwayUpgrade ru = GetComponent<RunwayUpgrade>();
			// A maxDistance of -1 means the object must sit on the runway itself; any other value
			// becomes a distance limit in the text.
			if (ru.maxDistance != -1) {
				results += "\n  ● Must be placed within " + ru.maxDistance + " meters of a runway";
			} else {
				results += "\n  ● Must be placed on a runway";
			}
		}
		if (GetComponent<SmartObject>() != null && GetComponent<SmartObject>().requiresStaff) {
			results += "\n  ● Requires worker to operate";
		}
		if (ContainsProperty(GroupType.Countertop)) {
			results += "\n  ● Countertop which some other objects are required to be placed upon";
		}
		if (ContainsProperty(GroupType.OnSurface)) {
			results += "\n  ● Must be placed on a countertop";
		}
		return results;
	}

	/// <summary>
	/// Maps Front to down, Back to up, Left to right and Right to left.
	/// </summary>
	public Vector2 forward {
		get {
			if (facing == Orientation.Front) {
				return Vector2.down;
			} if (facing == Orientation.Back) {
				return Vector2.up;
			} if (facing == Orientation.Left) {
				return Vector2.right;
			} //orientation == Orientation.Right
			return Vector2.left;
		}
	}
	public Vector3 position {
		get {
			// Wall-attached objects are drawn shifted by their AttachToWall offset, so the offset
			// is removed here to get the logical position.
			if (GetComponent<AttachToWall>() != null) {
				return transform.position - (Vector3)GetComponent<AttachToWall>().offset;
			} else {
				return transform.position;
			}
		}
	}
	/// <summary>
	/// Sums Quantity over every required material set; for example, sets of 3 and 2 give 5.
	/// </summary>
	public int PieceCountTotal {
		get {
			int ret = 0;
			foreach (RequiredMaterialSet r in RequiredConstructionMaterials) {
				ret += r.Quantity;
			}
			return ret;
		}
	}
	/// <summary>
	/// Snapshot type passed between GetData and ReturnData.
	/// </summary>
	private class _PlaceableObject
	{
		public ConstructionState constructionState;
		public Orientation facing;
		public Vector3 localScale;
		public PlaceableObject uo;
		public Vector3 OriginalPosition;
	}

	public object GetData(object data = null)
	{
		return new _PlaceableObject()
		{
			localScale = transform.localScale,
			constructionState = this.constructionState,
			facing = this.facing,
			uo = this.upgradedObject,
			OriginalPosition = OriginalPosition
		};
	}

	/// <summary>
	/// Agents keep their own transform, so only non-agents restore position and scale. SetFacing
	/// runs before OnValidPlacement because it refreshes sprites and the collider, which
	/// OnValidPlacement reads for collider sizing and the footprint. OnValidPlacement is called
	/// with its default of true, so a load plays no sound and does not regenerate zones. The
	/// construction state is applied last, so Finished sends OnConstructionComplete again.
	/// </summary>
	public void ReturnData(object data)
	{
		_PlaceableObject jsonData = (_PlaceableObject)data;
		if (GetComponent<Agent.BaseAgent>() == null) {
			transform.position = jsonData.OriginalPosition;
			OriginalPosition = jsonData.OriginalPosition;
			transform.localScale = jsonData.localScale;
		}
		upgradedObject = jsonData.uo;
		SetFacing(jsonData.facing);
		OnValidPlacement();
		SetConstructionState(jsonData.constructionState);
	}

	void OnDrawGizmos() {
		// In the editor, outside play mode, this sets up the layers and sprites so the prefab
		// previews with its current facing.
		if (!Application.isPlaying) {
			SetupRenderers();
			ShowCorrectSprite();
		}
		foreach (Marker m in Markers()) {
			m.placeableObject = this;
			Gizmos.color = m.color;
			Gizmos.DrawLine(m.worldPosition(), (Vector2)m.worldPosition() + m.direction);
			if (m.selected) {
				Gizmos.DrawSphere(m.worldPosition(),0.2f);
			} else {
				Gizmos.DrawCube(m.worldPosition(), new Vector3(0.2f,0.2f,0.2f));
			}
		}
	}

	// Pax always take PaxOnly markers over Any
	// Staff always take StaffOnly markers over Any
	public bool GetMarker(Agent.BaseAgent agent, out MarkerContainer connectedMarker) {
		connectedMarker = null;

		// Groups only the markers of the current facing by receiver type.
		Dictionary<Marker.ReceiverType, List<Marker>> useMarkers = new Dictionary<Marker.ReceiverType, List<Marker>>();
		foreach (Marker m in Markers()) {
			if (!useMarkers.ContainsKey(m.receiverType)) {
				useMarkers[m.receiverType] = new List<Marker>();
			}
			useMarkers[m.receiverType].Add(m);
		}

		List<Marker.ReceiverType> rTypes = new List<Marker.ReceiverType>();
		rTypes.Add(Marker.ReceiverType.StaffOnly);
		rTypes.Add(Marker.ReceiverType.PaxOnly);
		rTypes.Add(Marker.ReceiverType.Any);

		// The first marker, in the order StaffOnly, PaxOnly, Any, that accepts the agent and has
		// no agent is reserved for it and returned wrapped. The result is false when none
		// qualifies.
		foreach (Marker.ReceiverType rType in rTypes) {
			if (useMarkers.ContainsKey(rType)) {
				foreach (Marker m in useMarkers[rType]) {
					m.placeableObject = this;
					if (m.Accepts(agent) && m.agent == null) {
						m.Reserve(agent);
						connectedMarker = new MarkerContainer(m);
						return true;
					}
				}
			}
		}

		return false;
	}

	/// <summary>
	/// Retrieves a list of candidate markers for a given agent type.
	/// </summary>
	/// <returns>Available markers.</returns>	
	/// <param name="agent">Agent.</param>
	public List<Marker> GetPossibleMarkers(Agent.BaseAgent agent) {

		if (markersByType == null) {
			markersByType = new Dictionary<Marker.ReceiverType, List<Marker>>();
			foreach (Marker m in Markers()) {
				if (!markersByType.ContainsKey(m.receiverType)) {
					markersByType[m.receiverType] = new List<Marker>();
				}
				m.placeableObject = this;
				markersByType[m.receiverType].Add(m);
			}
		}

		Marker.ReceiverType rType = Marker.ReceiverType.Any;

		// An agent gets its exclusive list only if that list is non-empty; every other case falls
		// back to Any.
		if (agent is Agent.Passenger) {
			if (markersByType.ContainsKey(Marker.ReceiverType.PaxOnly) && markersByType[Marker.ReceiverType.PaxOnly].Count > 0) {
				rType = Marker.ReceiverType.PaxOnly;
			}
		} else if (agent is Agent.Staff || agent is Agent.Administrator || agent is Agent.Janitor || agent is Agent.Laborer) {
			if (markersByType.ContainsKey(Marker.ReceiverType.StaffOnly) && markersByType[Marker.ReceiverType.StaffOnly].Count > 0) {
				rType = Marker.ReceiverType.StaffOnly;
			}
		}
		// If the object has no Any markers and the agent gets no special list, an empty list is returned.
		return markersByType.ContainsKey(rType) ? markersByType[rType] : new List<Marker>();
	}

	public Marker GetMarker(string tag) {
		// This function is a hack for use in the airplane, so we can access markers with arbitrary tags,
		// rather than tags specific to agents (like seats or beds or camera or ticket counter)
		foreach (Marker m in Markers()) {
			if (m.receiverType == Marker.ReceiverType.PositionOnly && m.tag == tag) {
				return m;
			}
		}
		return null;
	}

	/// <summary>
	/// Creates frontSprites.Count - 1 child layers in addition to the root renderer. For example, 3
	/// front sprites give the root plus children 0 and 1, and their sorting orders become 0, 1 and
	/// 2. Existing children are reused in order, and a SpriteRenderer is added to a child that
	/// lacks one.
	/// </summary>
	private void SetupRenderers() {
		if (renderers) {
			return;
		}
		renderers = true;
		if (gameObject.GetComponent<SpriteRenderer>() != null) {
			sprite_renderers.Add(gameObject.GetComponent<SpriteRenderer>());
		}
		for (int i = 0; i < frontSprites.Count - 1; i++) {
			GameObject layer;
			if (transform.childCount > i) {
				layer = transform.GetChild(i).gameObject;
				sprite_renderers.Add((layer.GetComponent<SpriteRenderer>() != null) ? layer.GetComponent<SpriteRenderer>() : layer.AddComponent<SpriteRenderer>());
			} else {
				layer = new GameObject("Child " + i);
				layer.transform.SetParent(transform, false);
				sprite_renderers.Add(layer.AddComponent<SpriteRenderer>());
			}
		}
		int so = 0;
		foreach(SpriteRenderer s in sprite_renderers) {
			s.sortingOrder = so;
			so++;
		}
	}

	/// <summary>
	/// Uses the bounds of the first renderer, so it returns the origin when there are no renderers.
	/// </summary>
	public Vector3 Center() {
		if (sprite_renderers.Count > 0) {
			return sprite_renderers[0].bounds.center;
		}
		return Vector3.zero;
	}

	/// <summary>
	/// Type0 and None always use frontMarkers. Type2 reuses frontMarkers for Back. Left and Right
	/// share leftMarkers.
	/// </summary>
	public List<Marker> Markers() {
		markerFieldName = "frontMarkers";
		if (rotateType == RotateType.Type1 || rotateType == RotateType.Type2 || rotateType == RotateType.Type3) {
			if (facing == Orientation.Front || rotateType == RotateType.Type2 && facing == Orientation.Back) {
				return frontMarkers;
			} else if (facing == Orientation.Left || facing == Orientation.Right) {
				markerFieldName = "leftMarkers";
				return leftMarkers;
			} else if (facing == Orientation.Back) {
				markerFieldName = "backMarkers";
				return backMarkers;
			}
		}
		return frontMarkers;
	}

	/// <summary>
	/// Runs before any placement, so collider, depth sorting and marker ownership are ready when
	/// OnValidPlacement or the gizmos need them. It also registers the object in the game's object
	/// list and adds a RunwayUpgrade component when the property demands one.
	/// </summary>
	void Awake() {
		_game = Game.Instance();
		renderer = GetComponent<SpriteRenderer>();
		facing = Orientation.Front;
		ff = new FlowFieldSet();
		SetupRenderers();
		SetDefaultCollider();
		depth_sorting = gameObject.GetComponent<DepthSortByY>();
		if (depth_sorting == null) depth_sorting = gameObject.AddComponent<DepthSortByY>();
		depth_sorting.DepthHeight = height;
		depth_sorting.RequiresContinuousUpdate = false;
		Game.current.objects.Add(gameObject);
		foreach (Marker m in frontMarkers) {
			m.placeableObject = this;
		}
		foreach (Marker m in backMarkers) {
			m.placeableObject = this;
		}
		foreach (Marker m in leftMarkers) {
			m.placeableObject = this;
		}
		if (ContainsProperty(GroupType.RunwayUpgrade)) {
			if (GetComponent<RunwayUpgrade>() == null) {
				gameObject.AddComponent<RunwayUpgrade>();
			}
		}
	}
	void Start() {
		// Caches the name once at start for later saved data.
		MyZeroAllocName = gameObject.name;
	}
	/// <summary>
	/// Objects without a SpriteRenderer get no collider here, and OnValidPlacement then reads a
	/// null collider.
	/// </summary>
	private void SetDefaultCollider() {
		if (GetComponent<SpriteRenderer>() == null) {
			return;
		}
		collider = GetComponent<BoxCollider2D>();
		if (collider == null) {
			collider = gameObject.AddComponent<BoxCollider2D>();
		}
		// The x scale is made positive because Right-facing sprites are mirrored with a negative x
		// scale.
		Vector3 scale = transform.localScale;
		scale.x = Mathf.Abs(scale.x);
		collider.isTrigger = true;
		// The width and height pair passes through Transpose with OddRotation() and is then
		// divided by the scale.
		collider.size = new Vector2(width, height).Transpose(OddRotation()).Divide((Vector2)scale);
		if (GetComponent<Agent.Aircraft>() == null) {
			// Aircraft keep a centred collider; other objects offset it by half the sprite's
			// scaled width and half the collider height.
			collider.offset = new Vector2(gameObject.GetComponent<SpriteRenderer>().bounds.extents.Divide(scale).x, collider.size.y * 0.5f);
		} else {
			collider.offset = Vector2.zero;
		}
	}
	void OnDestroy() {
		// Skipped while the game is quitting.
		if (Game.isQuitting) {
			return;
		}
		EventManager.Publish(this.gameObject, EventManager.EventType.OnDestroy);
		EventManager.RemovePublisher(this.gameObject);
		// Batch mode wraps the cost edits so the map processes them as one update.
		Game.current.Map().SetBatchCellUpdate(true);
		// Placement adds 15 to both costs (no walk cost for a metal detector) on every footprint
		// cell, so this must subtract the same amount from the same footprintV2 cells, or the cost
		// grid drifts after each build and demolish.
		foreach(Vector2 pos in footprintV2) {
			// Remove cost masks from key positions in the map cost grid;
			if (!this.name.Contains("金属探测器")) {
				_game.Map().ChangeCost(pos, Cell.Property.Walkable, -15);
			}
			_game.Map().ChangeCost(pos, Cell.Property.Driveable, -15);
			// Clears occupancy, which is indexed row first by y and then by x.
			_game.Map().placeableObjects[(int)pos.y][(int)pos.x] = null;
		}
		Game.current.Map().SetBatchCellUpdate(false);
	}
	/// <summary>
	/// Defaults to the save-load path; pass false for a fresh build so it records OriginalPosition,
	/// plays PlacementSound, regenerates zones and resets the pathfinder cache. Agents return after
	/// depth sorting, so they never touch the footprint or map costs.
	/// </summary>
	public void OnValidPlacement(bool loadingFromSaveGame = true) {
		if (!gameObject.activeSelf) {
			Debug.LogError("Placeable " + name + " is disabled. Shouldn't exist.");
			return;
		}
		Util.EnableComponent<Agent.BaseAgent>(this.gameObject, true);
		Util.EnableComponents<SmartObject>(this.gameObject, true);
		Util.EnableComponents<BoxCollider2D>(this.gameObject, true);
		smartObj = GetComponent<SmartObject>();

		Vector3 scale = transform.localScale;
		scale.x = Mathf.Abs(scale.x);
		// Aircraft use a zero offset; for other objects the offset and size are recomputed from
		// the renderer bounds, passed through Transpose with TrueOddRotation(), which is only true
		// for Type0 objects at Left or Right.
		collider.offset = (GetComponent<Agent.Aircraft>() != null ? Vector3.zero : renderer.bounds.extents.Transpose(TrueOddRotation()).Divide(scale));
		collider.size = renderer.bounds.size.Transpose(TrueOddRotation()).Divide(scale);
		if (!loadingFromSaveGame) {
			OriginalPosition = gameObject.transform.position;
			AkSoundEngine.PostEvent(PlacementSound.ToString(), gameObject);
		}
		depth_sorting.Init((Vector2)OriginalPosition);
		depth_sorting.RequiresContinuousUpdate = false;
		depth_sorting.SetSortOrder();
		if (ContainsProperty(GroupType.OnSurface)) {
			SpriteRenderer sr = GetComponent<SpriteRenderer>();
			// Raised by 100 so objects placed on surfaces sort above the countertop under them.
			sr.sortingOrder += 100;
		}
		if (GetComponent<Agent.BaseAgent>() != null) {
			return;
		}

		SetFootprintRect();

		if (Properties.Contains(PlaceableObject.GroupType.AttachToWall)) {
			gameObject.AddComponent<AttachToWall>();
		}

		// Lets other components on the object react before map costs change.
		SendMessage("OnPlacement", loadingFromSaveGame, SendMessageOptions.DontRequireReceiver);

		Game.current.Map().SetBatchCellUpdate(true);
		foreach(Vector2 pos in footprintV2) {
			// Apply cost masks to key positions in the Map cost grid which can
			// affect PathAgent pathfinding.
			if (!this.name.Contains("金属探测器")) { // Livers always walk through this
				_game.Map().ChangeCost(pos, Cell.Property.Walkable, 15);
			}
			_game.Map().ChangeCost(pos, Cell.Property.Driveable, 15);
			_game.Map().placeableObjects[(int)pos.y][(int)pos.x] = this;
		}
		Game.current.Map().SetBatchCellUpdate(false);
		if (!loadingFromSaveGame) {
			Zone.RegenAll();

			_game.Map().pathfinder.ResetCache(false);
		}

		if (!ContainsProperty(GroupType.StaticObject)) {
			// Added once, on placement, even if the prefab lacked it.
			Properties.Add(GroupType.StaticObject);
		}

		EventManager.Publish(this.gameObject, EventManager.EventType.OnPlacement);
		Game.current.OnEvent(this, "OnPlacement", null);
	}
	public void OnConstructionComplete() {
		EventManager.Publish(this.gameObject, EventManager.EventType.OnConstructionComplete);
		Game.current.OnEvent(this, "OnConstructionComplete", null);
		// The event key carries the object's name, for example
		// "PlaceableObject::Gate::OnConstructionComplete" for an object named Gate.
		EventManager.TriggerEvent("PlaceableObject::" + name + "::OnConstructionComplete");
	}

	/// <summary>
	/// Piecewise objects are priced from the materials that the supply call returns for the
	/// required sets. Each returned entry adds its material cost times its count; for example, an
	/// entry of 3 with cost 10 adds 30. All other construction types cost CreatePrice.
	/// </summary>
	public double ActualCost() {
		double result = 0.0;
		if (constructionType == ConstructionType.Piecewise) {
			Dictionary<string, int> removed = Game.current.supplies.Net(RequiredConstructionMaterials);
			foreach(string s in removed.Keys) {
				ConstructionMaterial cm = ConstructionMaterial.Find(s);
				result += cm.cost * removed[cm.name];
			}
		} else {
			result += CreatePrice;
		}
		return result;
	}

	public List<Vector2> CoveredGameTiles() {
		return Util.RectToVector2(GetColliderRect());
	}
	public Vector2 MiddleGamePosition() {
		return Game.current.WorldToGameCoords(collider.bounds.center);
	}
	public Rect GetRect() {
		return GetColliderRect();
	}
	/// <summary>
	/// The footprint is bottom-aligned to the sprite bounds and centred horizontally in them. For
	/// example, a sprite 3 wide with a footprint 1 wide shifts x right by 1.
	/// </summary>
	public void SetFootprintRect() {
			Vector2 sizeODD = new Vector2(width, height).Transpose(OddRotation());
			float BS = this.GetComponent<SpriteRenderer>().bounds.size.x;
			Vector2 position = this.GetComponent<SpriteRenderer>().bounds.min;
			position.x += (BS - sizeODD.x) * 0.5f;
			footprint = new Rect(position, sizeODD);
		footprintV2 = Util.RectToVector2(footprint);
	}
	public Rect GetColliderRect() {
		return Util.BoundsToGameRect(collider.bounds);
	}
	/// <summary>
	/// Cycles Front, Left, Back, Right and back to Front.
	/// </summary>
	public void Rotate() {
		if (facing == Orientation.Front) {
			SetFacing(Orientation.Left);
		} else if (facing == Orientation.Left) {
			SetFacing(Orientation.Back);
		} else if (facing == Orientation.Back) {
			SetFacing(Orientation.Right);
		} else {
			SetFacing(Orientation.Front);
		}
	}
	public bool EvenRotation() {
		// Type3 counts as even for every facing, so its dimensions are never swapped.
		return (facing == Orientation.Front || facing == Orientation.Back || rotateType == RotateType.Type3);
	}
	public bool OddRotation() {
		return (((facing == Orientation.Right) || (facing == Orientation.Left)) && (rotateType != RotateType.Type3));
	}
	public bool TrueOddRotation() {
		return ((OddRotation() && rotateType == RotateType.Type0));
	}
	/// <summary>
	/// Planned and Construction draw at half alpha, hide the wall mask and disable SmartObjects.
	/// Finished restores full colour, enables SmartObjects and colliders, and sends
	/// OnConstructionComplete. PendingDelete changes only the stored state.
	/// </summary>
	public void SetConstructionState(ConstructionState state) {
		constructionState = state;

		List<SpriteRenderer> sr = new List<SpriteRenderer>();
		sr.Add(gameObject.GetComponent<SpriteRenderer>());
		sr.AddRange(gameObject.GetComponentsInChildren<SpriteRenderer>());
		Color col;
		if (constructionState == ConstructionState.Planned || constructionState == ConstructionState.Construction) {
			col = new Color(1f, 1f, 1f, 0.5f);
			if (GetComponent<AttachToWall>() != null) {
				GetComponent<AttachToWall>().ShowMask(false);
			}
			Util.EnableComponents<SmartObject>(this.gameObject, false);
			foreach (SpriteRenderer s in sr) {
				s.color = col;
			}
		} else if (constructionState == ConstructionState.Finished) {
			col = Color.white;
			if (GetComponent<AttachToWall>() != null) {
				GetComponent<AttachToWall>().ShowMask(true);
			}
			Util.EnableComponents<SmartObject>(this.gameObject, true);
			Util.EnableComponents<BoxCollider2D>(this.gameObject, true);
			foreach (SpriteRenderer s in sr) {
				s.color = col;
			}
			this.SendMessage("OnConstructionComplete", SendMessageOptions.DontRequireReceiver);
		}
	}
	public void SetFacing(Orientation newFacing) {
		facing = newFacing;
		ShowCorrectSprite();
		if (Application.isPlaying) {
			this.gameObject.SendMessage("OnRotated", SendMessageOptions.DontRequireReceiver);
		}
	}
	/// <summary>
	/// Type0 has one set of sprites and rotates the transform by -90 degrees per step. Type1 and
	/// Type3 use per-side sprites, and Right is the left sprite mirrored. Type2 reuses the front
	/// sprites for Back. Type0 returns before the collider refresh that the other rotating types
	/// get during play.
	/// </summary>
	private void ShowCorrectSprite() {
		if (rotateType == RotateType.None) {
			return;
		}
		if (rotateType == RotateType.Type0) {
			if (facing == Orientation.Left) {
				SetSprites(Orientation.Front, new Vector3(0f, 0f, -90f));
			} else if (facing == Orientation.Back) {
				SetSprites(Orientation.Front, new Vector3(0f, 0f, -180f));
			} else if (facing == Orientation.Right) {
				SetSprites(Orientation.Front, new Vector3(0f, 0f, -270f));
			} else if (facing == Orientation.Front) {
				SetSprites(Orientation.Front, new Vector3(0f, 0f, 0f));
			}
			return;
		 } else if (rotateType == RotateType.Type1 || rotateType == RotateType.Type3) {
			if (facing == Orientation.Front) {
				SetSprites(Orientation.Front);
			} else if (facing == Orientation.Left) {
				SetSprites(Orientation.Left);
			} else if (facing == Orientation.Back) {
				SetSprites(Orientation.Back);
			} else {
				SetSprites(Orientation.Left, new Vector3(0f, 0f, 0f), true);
			}
		} else if (rotateType == RotateType.Type2) {
			if (facing == Orientation.Front) {
				SetSprites(Orientation.Front);
			} else if (facing == Orientation.Left) {
				SetSprites(Orientation.Left);
			} else if (facing == Orientation.Back) {
				SetSprites(Orientation.Front);
			} else {
				SetSprites(Orientation.Left, new Vector3(0f, 0f, 0f), true);
			}
		}

		if (Application.isPlaying) {
			SetDefaultCollider();
		}
	}
	/// <summary>
	/// Every call overwrites the rotation and the sign of the x scale, so a facing always drops the
	/// mirroring or rotation of the one before. Type0 keeps the sprites it already has, because the
	/// front branch skips it. The left and back branches index the sprite lists for every renderer,
	/// so those lists need at least as many entries as there are layers.
	/// </summary>
	void SetSprites(Orientation _facing, Vector3 literal_rotation = default(Vector3), bool negative_scale = false) {
		CurrentSpriteFacing = _facing;
		if (_facing == Orientation.Front) {
			for (int i = 0; i < sprite_renderers.Count; i++) {
				if (rotateType != RotateType.Type0 && sprite_renderers.Count >= i && sprite_renderers[i] != null) {
					if (frontSprites.Count > i && frontSprites[i] != null) {
						sprite_renderers[i].sprite = frontSprites[i];
					} else {
						sprite_renderers[i].sprite = null;
					}
				}
			}
		} else if (_facing == Orientation.Left) {
			for (int i = 0; i < sprite_renderers.Count; i++) {
				sprite_renderers[i].sprite = leftSprites[i];
			}
		} else if (_facing == Orientation.Back) {
			for (int i = 0; i < sprite_renderers.Count; i++) {
				sprite_renderers[i].sprite = backSprites[i];
			}
		} else {
			for (int i = 0; i < sprite_renderers.Count; i++) {
				sprite_renderers[i].sprite = leftSprites[i];
			}
		}
		this.transform.localEulerAngles = literal_rotation;
		Vector3 scale = transform.localScale;
		scale.x = Mathf.Abs(scale.x) * (negative_scale ? -1f : 1f);
		transform.localScale = scale;
	}

	public string Inspect(GameObject tab) {

		string inspect
		  = "ConstructionState: " + constructionState.ToString()
		  + "\nPosition: " + (Vector2)transform.position
		  + " - " + this.CoveredGameTiles().Count + " tiles"
		  + "\nCollider: " + collider.size
		  + "\nFacing: " + facing.ToString()
		  + "\nSecure Area?: " + InSecureArea().ToString()
		  + "\nMarkers:";
		if (CoveredGameTiles().Count == 1) {
			inspect += "\nCovered: " + CoveredGameTiles()[0];
		}
		foreach (Marker m in this.Markers()) {
			inspect += "\n - " + m;
		}

		return inspect;

	}

	public bool ContainsProperty(GroupType type) {
		return Properties.Contains(type);
	}

	/// <summary>
	/// Charges only for cells in newRect that the current rect does not cover, at CreatePrice
	/// divided by width times height per cell. For example, a price of 100 on a 2 by 5 object costs
	/// 10 per cell, so 4 new cells cost 40.
	/// </summary>
	public double ResizePrice(Rect newRect) {
		return Util.NonIntersectingPositions(GetRect(), newRect).Count * (CreatePrice / (width * height));
	}

	/// <summary>
	/// Without an override it checks the current collider rect against ActualCost. With an override
	/// it checks that rect against ResizePrice. The cost check is skipped in sandbox mode. The
	/// validator collects every error instead of stopping at the first. The method returns true
	/// only when the validator passes and no cost error was added.
	/// </summary>
	public bool ValidatePlacement(Rect? overrideRect = null) {

		Errors.Clear();
		Rect square = !overrideRect.HasValue ? GetRect() : overrideRect.Value;

		if (!Game.current.isSandbox) {
			if (!overrideRect.HasValue) {
				if ((-1 * ActualCost()) > _game._money.current_balance) {
					Errors.Add("金钱不足。");
				}
			} else {
				if ((-1 * ResizePrice(square)) > _game._money.current_balance) {
					Errors.Add("金钱不足。");
				}
			}
		}

		PlacementValidator pv = new PlacementValidator(this, square);
		pv.BlockedBy(BlockedBy);
		pv.stopAtFirstError = false;

		if (pv.Validate()) {
			return Errors.Count == 0;
		} else {
			Errors.AddRange(pv.errors);
			return false;
		}

	}
	public Vector2 GameCoord() {
		return _game.WorldToGameCoords(transform.position);
	}
	public bool InSecureArea() {
		// Tests only the first covered tile, and returns false when none is covered.
		if (CoveredGameTiles().Count > 0) {
			return Game.current.Map().IsSecure(CoveredGameTiles()[0]);
		}
		return false;
	}
	public void OnInvalidPlacement() {
		AkSoundEngine.PostEvent("GUI_Placement_Invalid", gameObject);
	}
	/// <summary>
	/// The destroy button appears only for destroyable, finished objects whose destruct validations
	/// all return null.
	/// </summary>
	public void InspectActivate(GameObject tab) {
		bool construct = this.isDestroyable && constructionState == ConstructionState.Finished;
		if (construct) {
			foreach (Delegate d in destructValidations) {
				if (d.DynamicInvoke() != null) {
					construct = false;
					break;
				}
			}
		}
		if (construct) {
			tab.GetComponent<UITab>().AddButton("摧毁", Btn_Inspect_Destroy);
		}
	}
	public void Btn_Inspect_Destroy() {
		// Queues a demolition project instead of destroying the object at once.
		Game.current.ConstructionProjects.Add(new ConstructionProject(this, true, TaskManager.DEFAULT_PRIORITY));

	}
	/// <summary>
	/// Maps Back to up, Left to left, Right to right and Front to down, independent of any
	/// instance.
	/// </summary>
	public static Vector2 FacingToV2(Orientation facing) {
		if (facing == Orientation.Back) {
			return Vector2.up;
		}
		if (facing == Orientation.Left) {
			return Vector2.left;
		}
		if (facing == Orientation.Right) {
			return Vector2.right;
		}
		return Vector2.down;
	}

	GameObject IJsonSaveable.gameObject {
		get {
			return this.gameObject;
		}
	}

}
