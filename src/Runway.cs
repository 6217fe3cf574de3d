/*
 * Runway building that numbers itself against the other runways, lays hidden taxi nodes along its
 * long axis and hands out exclusive use of those nodes to one aircraft at a time. Aircraft wait in
 * a priority queue. Reserve grants the runway to the queue head once every runway node is free at
 * the current time step, and Release hands it back and clears the node locks. Construction
 * completion wires the runway into the vehicle pathfinding map, the shared All list and the
 * functional-object registry. Destroying it undoes those steps. Flight paths are cubic Bezier
 * curves built in local space, then rotated and moved onto the endpoint that best fits the wind.
 */
using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using CooperativeAstar;
using C = CooperativeAstar.Constants;
using Agent;
using ca.belsanor.Collections;

[RequireComponent(typeof(PlaceableObject))]
public class Runway : MonoBehaviour, IJsonSaveable, IFunctionalObject
{
	/// <summary>
	/// Aircraft currently holding the runway's nodes, or null when nobody holds them; at most one
	/// holder at a time.
	/// </summary>
	private Aircraft reservedBy;

	public string direction = string.Empty;

	public const double URGENT_PRIORITY = 2000;

	public const double DEFAULT_PRIORITY = 1000;

	/// <summary>
	/// Aircraft waiting for the runway, keyed by the priority passed to Enqueue; Reserve only ever
	/// grants the runway to the current head.
	/// </summary>
	ConcurrentPriorityQueue<Aircraft> reservations = new ConcurrentPriorityQueue<Aircraft>();

	/// <summary>
	/// Cached world endpoints from Endpoints(); OtherSide and the wind methods index this list, so
	/// it must be filled before they run.
	/// </summary>
	List<Vector2> endpoints = new List<Vector2>();
	public List<RunwayUpgrade> upgrades = new List<RunwayUpgrade>();
	
	private PlaceableObject placeableObject;
	public List<RoadNode> hiddenTaxiNodes = new List<RoadNode>();
	
	public SpriteRenderer RunwayLights;
	public SpriteRenderer RunwayApproachIndicatorLight;
	public bool lightsEnabled = false;

	private GameObject NumberOverlay1;
	private GameObject NumberOverlay2;

	/// <summary>
	/// Shared list of every finished runway in the current game, used for numbering.
	/// </summary>
	public static List<Runway> All {
		get { return Game.current.Runways_All; }
	}

	/// <summary>
	/// Shape written by GetData and read back by ReturnData.
	/// </summary>
	class RunwayData {
		public List<Aircraft> q;
		public Aircraft reservedBy;
		public List<RunwayUpgrade> upgrades;
		public bool lightsEnabled;
	}

	/// <summary>
	/// Gives each runway its side letter when several share an axis. Horizontal runways are sorted
	/// by midpoint y, with the lowest getting "R" and the highest "L"; vertical ones are sorted by
	/// x, with the leftmost getting "L". For example, three horizontal runways at y 10, 20 and 30
	/// get R, C and L. Afterwards every runway rebuilds its number overlays.
	/// </summary>
	static void SetNumbers() {

		int howMany_Horizontal = (from e in All where e.isHorizontal() select e).Count();
		int howMany_Vertical = All.Count - howMany_Horizontal;
		if(howMany_Horizontal > 1) {
			int num = 0;
			var sortedNumbers = from rwy in All where rwy.isHorizontal() orderby rwy.Midpoint().y select rwy;
			foreach(var item in sortedNumbers) {
				if(num == 0) {
					item.direction = "R";
				} else if(howMany_Horizontal - 1 == num) {
					item.direction = "L";
				} else {
					item.direction = "C";
				}
				num++;
			}
		}

		if(howMany_Vertical > 1) {
			int num = 0;
			var sortedNumbers = from rwy in All where !rwy.isHorizontal() orderby rwy.Midpoint().x select rwy;
			foreach(var item in sortedNumbers) {
				if(num == 0) {
					item.direction = "L";
				} else if(howMany_Vertical - 1 == num) {
					item.direction = "R";
				} else {
					item.direction = "C";
				}
				num++;
			}
		}

		foreach(var item in All) {
			item.SetupNumericOverlays();
		}
	}

	/// <summary>
	/// Mirrors a side letter for the runway's opposite end. "C" and any unlisted letter map to "C",
	/// and the empty string stays empty.
	/// </summary>
	static string GetOppositeSide(string side) {
		if(side == "L") {
			return "R";
		} else if(side == "R") {
			return "L";
		} else if(side == string.Empty) {
			return side;
		}
		return "C";
	}


	public bool hasILS {
		get {
			foreach(var upgrade in upgrades) {
				if(upgrade.name == "跑道ILS") {
					return true;
				}
			}
			return false;
		}
	}
	
	/// <summary>
	/// The assignment inside the condition stores the flag and branches on it. Enabling starts a
	/// five-second repeating direction check and restarts the approach-light sweep;
	/// StopAllCoroutines first keeps a second sweep from running alongside the old one.
	/// </summary>
	public void SetLightsEnabled (bool enabled) {
		if((lightsEnabled = enabled)) {
			SetRunwayLightAlpha(1f);
			InvokeRepeating("SetRunwayLightDirection", 5f, 5f);
			StopAllCoroutines();
			StartCoroutine(ApproachLights());
		} else {
			SetRunwayLightAlpha(0f);
		}
	}

	public List<string> FunctionalErrors { get; set; }

	/// <summary>
	/// Results are cached in FunctionalErrors; pass realtime to force a fresh check. The runway's
	/// first and last graph nodes are its ends, and each needs a taxi neighbour outside the runway.
	/// The secure-area check runs whatever the construction state is.
	/// </summary>
	public bool IsFunctional(bool realtime = false)
	{
		if(!realtime && FunctionalErrors != null) {
			return FunctionalErrors.Count == 0;
		}
		FunctionalErrors = new List<string>();
		if(GetComponent<PlaceableObject>().constructionState != PlaceableObject.ConstructionState.Finished) {
			FunctionalErrors.Add("需要建筑完成。");
		} else {
			var graph = Nodes3D();
			if(graph.Count == 0) {
				FunctionalErrors.Add("尚未添加入航行地图中。");
			} else {
				var ep1 = graph[0];
				var ep2 = graph[graph.Count - 1];
				if(!(endpointHasNeighbor(ep1, graph) && endpointHasNeighbor(ep2, graph))) {
					FunctionalErrors.Add("需要滑行道连接至两端。");
				}
			}
		}
		if(!GetComponent<PlaceableObject>().InSecureArea()) {
			FunctionalErrors.Add("需要安全区域。");
		}
		return FunctionalErrors.Count == 0;
	}

	/// <summary>
	/// Only a taxi node that is not itself one of the runway's nodes counts as a connection.
	/// </summary>
	bool endpointHasNeighbor (Node node, List<Node> runway) {
		foreach(var neighbor in node.neighbors) {
			if(neighbor.isTaxi && !runway.Contains(neighbor))
				return true;
		}
		return false;
	}

	#region IJsonSaveable
	/// <summary>
	/// The queue is flattened into a plain list in iteration order; ReturnData restores the order
	/// from each aircraft's stored runwayPriority.
	/// </summary>
	public object GetData(object obj = null)
	{
		var data = new RunwayData();
		var aircraftQueue = new List<Aircraft>();

		foreach(var item in reservations){
			aircraftQueue.Add(item.Value);
		} 
		data.q = aircraftQueue;
		data.reservedBy = reservedBy;
		data.upgrades = upgrades;
		data.lightsEnabled = lightsEnabled;
		return data;
	}
	/// <summary>
	/// Lights are only stored here; OnConstructionComplete applies them through SetLightsEnabled.
	/// Upgrades get their runway back-reference restored.
	/// </summary>
	public void ReturnData(object obj)
	{
		var data = obj as RunwayData;
		reservedBy = data.reservedBy;
		upgrades = data.upgrades;
		lightsEnabled = data.lightsEnabled;
		var queue = data.q;
		
		foreach(var item in queue) {
			Enqueue(item, item.runwayPriority);
		}

		foreach(var upgrade in data.upgrades)
			upgrade.runway = this;
	}
	UnityEngine.GameObject IJsonSaveable.gameObject
	{
		get
		{
			return base.gameObject;
		}
	}
	#endregion

	void Awake() {
		placeableObject = GetComponent<PlaceableObject>();

		// Centres the lights sprite on the runway's footprint.
		RunwayLights.gameObject.transform.localPosition = new Vector2(placeableObject.width / 2, placeableObject.height / 2);
		SetRunwayLightAlpha(0f);
	}


	public void OnPlacement() {
	}

	/// <summary>
	/// Hidden taxi nodes are created before the runway joins the pathfinder map, and the runway is
	/// added to All before SetNumbers so that it is included in the numbering.
	/// </summary>
	public void OnConstructionComplete()
	{

		SetLightsEnabled(lightsEnabled);
		AddHiddenTaxiNodes();
		Game.current.Map().vehiclePathfinder.map.Add(this);
		endpoints = Endpoints();
		All.Add(this);
		FunctionalObjectManager.Register(this);
		SetNumbers();
	}

	/// <summary>
	/// Renderers turn on only at exactly 1, and the unlit base sprite is used only at exactly 0.
	/// </summary>
	public void SetRunwayLightAlpha(float alpha) {
		Color outColor = Color.clear;
		ColorUtility.TryParseHtmlString("#F7FFCAFF", out outColor);
		outColor.a = alpha;

		RunwayApproachIndicatorLight.enabled = alpha == 1;
		RunwayLights.enabled = alpha == 1;
		RunwayApproachIndicatorLight.color = outColor;
		RunwayLights.color = outColor;
		GetComponent<SpriteRenderer>().sprite = SpriteManager.Get(alpha == 0 ? "RunwayNoLights" : "Runway");
	}

	bool isLandingFromLeft = true;
	/// <summary>
	/// Splits a 0xRRGGBB integer into an opaque colour; for example, 0x336699 gives R 51, G 102, B
	/// 153.
	/// </summary>
	public Color32 ToColor(int HexVal) {
		byte R = (byte)((HexVal >> 16) & 0xFF);
		byte G = (byte)((HexVal >> 8) & 0xFF);
		byte B = (byte)((HexVal) & 0xFF);
		return new Color32(R, G, B, 255);
	}
	/// <summary>
	/// Endless loop that moves the approach indicator in 0.1 steps of t, one step every two game
	/// seconds, which is about eleven positions per sweep. isLandingFromLeft is read again at the
	/// start of each sweep, so a direction change shows on the next pass.
	/// </summary>
	IEnumerator ApproachLights() {
		float tStart = 0f;
		while(true) {
			Vector3 start, end;
			if(isLandingFromLeft) {
				start = new Vector3(0.65f, 4.994f);
				end = new Vector3(6.64f, 4.994f);
			} else {
				start = new Vector3(89.33f, 4.994f);
				end = new Vector3(83.336f, 4.994f);
			}
			tStart = 0f;
			while(tStart <= 1.05f) {
				RunwayApproachIndicatorLight.transform.localPosition = Vector3.Lerp(start, end, tStart);
				tStart += 0.1f;
				yield return Util.WaitForGameSeconds(2f);
			}
		}
	}

	public void Upgrade() {
		Game.current.ui.gameObject.transform.parent.GetComponent<UIButtons>().rwyupgradesModal.ShowModal(this);
	}

	public void InspectActivate(GameObject tab) {
		tab.GetComponent<UITab>().AddButton("Upgrade", Upgrade);
	}

	/// <summary>
	/// Debug text: size, queue length, queue head with its state machine state, and the holder's
	/// position and state.
	/// </summary>
	public string Inspect(GameObject tab) {
		string info = "大小：" + GetRect().size +
			"\n预定:" + reservations.Count +
			"\n瞥视:" + (reservations.Count > 0 ? reservations.Peek().Value.FormattedVIN() + " state=" + reservations.Peek().Value.fsm.State.ToString() : string.Empty) +
			"\n预定于:" + (reservedBy == null ? string.Empty : reservedBy.transform.position + " state=" + reservedBy.fsm.State);
		info += "\n<b>跑道升级:</b>\n";
		foreach(var upgrade in upgrades) {
			info += upgrade.name + "\n";
		}
		return info;
	}

	/// <summary>
	/// The priority is also stored on the aircraft so a saved queue can be rebuilt with the same
	/// order.
	/// </summary>
	public void Enqueue(Aircraft aircraft, double pri = DEFAULT_PRIORITY)
	{
		aircraft.runwayPriority = pri;
		reservations.Enqueue(pri, aircraft);
	}

	/// <summary>
	/// Succeeds only for the current holder, or for the queue head when nobody holds the runway and
	/// all runway nodes are free now. On success the runway nodes are registered as the aircraft's
	/// exclusive lock for the current time step.
	/// </summary>
	public bool Reserve(Aircraft aircraft) {
		if(reservedBy == aircraft) {
			Debug.Log("Deserialized runway reservedBy == aircraft yes");
			if(aircraft.runwayExclusiveLock.Count == 0) {
				ReservationTable.instance.Register(aircraft.runwayExclusiveLock = GetReservation(), aircraft);
			}
			return true; // hotfix -- runway always available to serialized aircraft without recordkeeping
		}
		if(reservedBy == null && reservations.Count > 0) {
			var head = reservations.Peek().Value;
			// hotfix -- proceed but add note in console about unreleased by previous aircraft
			if(head == null) {
				reservations.Dequeue();
				UnityEngine.Debug.Log("Something didn't release runway, now it's null, removing... ");
			}
				
			// hopefully the other busy nodes are reserved being in the other vehiclemap
			if(reservations.Count > 0 && reservations.Peek().Value == aircraft && CanReserveAll3DNodes(aircraft)) {
				ReservationTable.instance.Register(aircraft.runwayExclusiveLock = GetReservation(), aircraft);
				reservations.Dequeue();
				reservedBy = aircraft;
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Always drops the aircraft from the waiting queue. Only the holder gets true, and for the
	/// holder the lock is released and any runway node still locked at this step has its persistent
	/// reservations cleared.
	/// </summary>
	public bool Release(Aircraft aircraft) {
		Remove(aircraft);
		if(reservedBy != null && reservedBy == aircraft) {
			ReservationTable.instance.Release(aircraft.runwayExclusiveLock);
			aircraft.runwayExclusiveLock.Clear();
			reservedBy = null;
			foreach(var n in Nodes3D()) {
				if(ReservationTable.instance.IsNodeLocked(n, GameTimer.CurrentTimeStep)) {
					ReservationTable.instance.persistentReservations[n].Clear();
				}
			}
			return true;
		}
		return false;
	}

	/// <summary>
	/// Linear scan; only the first matching entry is removed.
	/// </summary>
	void Remove(Aircraft aircraft) {
		PriorityValuePair<Aircraft> found = null;
		foreach(var item in reservations) {
			if(item.Value == aircraft) {
				found = item;
				break;
			}
		}
		if(found != null) {
			reservations.Remove(found);
		}
	}

	/// <summary>
	/// Draws three random local-space curves on the map's path renderer. Each pass bumps pathIndex,
	/// so with reserved index R the ids are R+201, R+203 and R+205.
	/// </summary>
	public void PathDemo() {
		
		PathRenderer path = Game.current.Map().gameObject.GetComponent<PathRenderer>();
		int pathIndex = path.ReserveIndex();
		path.enabled = true;
		for(int i = 0; i < 3; ++i) {
			var line = GenerateFlightCurve();

			pathIndex += 1;
			path.SetPath(pathIndex + i + 200, line, "pink", 0.2f);


		}		
	}
	/// <summary>
	/// Horizontal runways show 9 plus the side letter and 27 plus the opposite letter; vertical
	/// ones show 18 and 36. The two overlays are created once, drawn one sorting order above the
	/// runway, and placed 8 and 82 units along it. Back or Right facing swaps the sprites and turns
	/// both overlays 180 degrees.
	/// </summary>
	private void SetupNumericOverlays() {
		Sprite first, last;
		if(isHorizontal()) {
			last = SpriteManager.Get("RunwayIdent_27" + GetOppositeSide(direction));
			first = SpriteManager.Get("RunwayIdent_9" + direction);
		} else {
			first = SpriteManager.Get("RunwayIdent_18" + GetOppositeSide(direction));
			last = SpriteManager.Get("RunwayIdent_36" + direction);
		}

		SpriteRenderer sr = gameObject.GetComponent<SpriteRenderer>();

		SpriteRenderer a;
		if(NumberOverlay1 == null) {
			NumberOverlay1 = new GameObject();
			NumberOverlay1.transform.SetParent(gameObject.transform);
			a = NumberOverlay1.AddComponent<SpriteRenderer>();
			a.sortingOrder = sr.sortingOrder + 1;
			a.sortingLayerID = sr.sortingLayerID;
			a.sharedMaterial = sr.sharedMaterial;
		} else {
			a = NumberOverlay1.GetComponent<SpriteRenderer>();
		}
		a.sprite = first;
		
		SpriteRenderer b;
		if(NumberOverlay2 == null) {
			NumberOverlay2 = new GameObject();
			NumberOverlay2.transform.SetParent(gameObject.transform);
			b = NumberOverlay2.AddComponent<SpriteRenderer>();
			b.sortingLayerID = sr.sortingLayerID;
			b.sortingOrder = sr.sortingOrder + 1;
			b.sharedMaterial = sr.sharedMaterial;
		} else {
			b = NumberOverlay2.GetComponent<SpriteRenderer>();
		}
		b.sprite = last;
		
		NumberOverlay1.transform.localPosition = new Vector2(8, 5);
		NumberOverlay2.transform.localPosition = new Vector2(82, 5);

		NumberOverlay2.transform.eulerAngles = new Vector3(0,0,0);
		NumberOverlay1.transform.eulerAngles = new Vector3(0,0,0);
		
		if(isHorizontal()) {
			NumberOverlay2.transform.Rotate(new Vector3(0,0,180));
			NumberOverlay1.transform.Rotate(new Vector3(0,0,0));
		} else {
			NumberOverlay1.transform.Rotate(new Vector3(0,0,-90));
			NumberOverlay2.transform.Rotate(new Vector3(0,0,90));
		}
		var po = GetComponent<PlaceableObject>();
		if(po.facing == PlaceableObject.Orientation.Back || po.facing == PlaceableObject.Orientation.Right) {
			a.sprite = last; 
			b.sprite = first; 

			NumberOverlay1.transform.Rotate(new Vector3(0,0,180));
			NumberOverlay2.transform.Rotate(new Vector3(0,0,180));
		}
	}

	/// <summary>
	/// Skipped during application quit. Otherwise this undoes OnConstructionComplete and renumbers
	/// the runways that remain.
	/// </summary>
	void OnDestroy() {
		if(Game.isQuitting)
			return;

		foreach(var node in hiddenTaxiNodes) {
			node.delete(false);
		}

		All.Remove(this);
		if(Game.current != null)
			Game.current.Map().vehiclePathfinder.map.Remove(this);
		FunctionalObjectManager.UnRegister(this);

		SetNumbers();
	}

	/// <summary>
	/// Nine nodes, ten units apart, starting from the rounded bottom-left of the collider along the
	/// long axis, so they span 80 units. They are hidden and marked as not committable.
	/// </summary>
	void AddHiddenTaxiNodes() {
		Vector2 bottomleft = placeableObject.collider.bounds.min;
		bottomleft.x = Mathf.Round(bottomleft.x);
		bottomleft.y = Mathf.Round(bottomleft.y);

		Vector2 increment = isHorizontal() ? new Vector2(10f, 0f) : new Vector2(0f, 10f);

		int i = 0;
		while(i < 9) {
			RoadNode newNode = RoadNode.Create("taxi", bottomleft, false, null, transform);
			newNode.gameObject.name = "RoadNodeMulti (Runway hidden)";
			newNode.hidden = true;
			newNode.GetComponent<Prefab>().commitable = false;
			bottomleft += increment;
			++i;
			hiddenTaxiNodes.Add(newNode);
		}
	}

	/// <summary>
	/// Picks the runway end closer to position and returns its neighbours that are not runway
	/// nodes. It expects Nodes3D to return at least one node.
	/// </summary>
	public List<Node> NearestEndpointNodes3D(Vector2 position) {
		List<Node> ret = new List<Node>();
		List<Node> rwy2Ds = Nodes3D();
		Node ep1 = rwy2Ds[0];
		Node ep2 = rwy2Ds[rwy2Ds.Count - 1];

		var dist1 = Vector2.Distance(ep1.position, position);
		var dist2 = Vector2.Distance(ep2.position, position);
		Node endpoint = dist1 < dist2 ? ep1 : ep2;

		foreach(Node n in endpoint.neighbors) {
			if(!rwy2Ds.Contains(n))
				ret.Add(n);
		}
		return ret;
	}

	/// <summary>
	/// Same end choice as NearestEndpointNodes3D, but returns only the first outside neighbour, or
	/// null.
	/// </summary>
	public Node NearestEndpointNode3D(Vector2 position) {
		List<Node> rwy2Ds = Nodes3D();
		Node ep1 = rwy2Ds[0];
		Node ep2 = rwy2Ds[rwy2Ds.Count - 1];
		
		var dist1 = Vector2.Distance(ep1.position, position);
		var dist2 = Vector2.Distance(ep2.position, position);
		Node endpoint = dist1 < dist2 ? ep1 : ep2;

		foreach(Node n in endpoint.neighbors) {
			if(!rwy2Ds.Contains(n))
				return n;
		}
		return null;
	}

	/// <summary>
	/// Rebuilds the pathfinder graph on every call. Hidden nodes that have no graph node are
	/// skipped, so the list may be shorter than nine; the order follows hiddenTaxiNodes, so the
	/// first and last entries are the ends.
	/// </summary>
	public List<Node> Nodes3D() {
		Game.current.Map().vehiclePathfinder.map.InitializeGraph();

		List<Node> ret = new List<Node>();
		foreach(var point in hiddenTaxiNodes) {
			var node = Game.current.Map().vehiclePathfinder.map.GetNode(point, true);
			if(node != null)
				ret.Add(node);
		}
		return ret;
	}

	public List<Node> AdjacentNodes3D() {
		Game.current.Map().vehiclePathfinder.map.InitializeGraph();
		List<Node> runwayNodes = Nodes3D();
		List<Node> ret = new List<Node>();
		foreach(var node in runwayNodes) {
			
			foreach(var neighbor in node.neighbors) {
				if(!runwayNodes.Contains(neighbor) && !ret.Contains(neighbor)) {
					ret.Add(neighbor);
				}
			}
		}
		return ret;
	}

	/// <summary>
	/// One key per runway node, all at the current time step.
	/// </summary>
	public List<NCKey> GetReservation() {
		List<NCKey> reservation = new List<NCKey>();
		foreach(var node in Nodes3D()) {
			reservation.Add( new NCKey(node, GameTimer.CurrentTimeStep, true));
		}
		return reservation;
	}

	public bool CanReserveAll3DNodes(Aircraft aircraft = null) {
		var nodes3d = Nodes3D();
		foreach(Node n in nodes3d) {
			if(!ReservationTable.instance.IsAvailableForMe(n, GameTimer.CurrentTimeStep, aircraft, false)) {
				return false;
			}
		}
		return true;
	}

	public Rect GetRect() {
		return placeableObject.GetColliderRect();
	}

	/// <summary>
	/// Centre of the collider rectangle.
	/// </summary>
	public Vector2 Midpoint() {
		return new Vector2((GetRect().xMax - GetRect().xMin) / 2 + GetRect().xMin, ((GetRect().yMax - GetRect().yMin) / 2 + GetRect().yMin));
	}

	/// <summary>
	/// required is given as width x and length y for a vertical runway; for a horizontal one the
	/// two are swapped before comparing.
	/// </summary>
	public bool IsSizeBigEnough(Vector2 required) {
		return (!isHorizontal() && GetRect().size.x >= required.x && GetRect().size.y >= required.y) 
			|| (isHorizontal() && GetRect().size.x >= required.y && GetRect().size.y >= required.x);
	}

	/// <summary>
	/// A square footprint counts as vertical.
	/// </summary>
	public bool isHorizontal() {
		return GetRect().size.x > GetRect().size.y;
	}

	public Vector2 DepartureVector() {
		return Vector2.up.Transpose(isHorizontal());
	}

	/// <summary>
	/// Uses exact vector equality against the cached endpoints, so endpoint should come from that
	/// list.
	/// </summary>
	public Vector2 OtherSide(Vector2 endpoint) {
		return endpoints[0] == endpoint ? endpoints[1] : endpoints[0];
	}

	/// <summary>
	/// Does nothing while under construction or while the game is paused.
	/// </summary>
	void SetRunwayLightDirection() {
		if(placeableObject.constructionState != PlaceableObject.ConstructionState.Finished || GameTimer.Speed == 0) {
			return;
		} 
		if((placeableObject.facing == PlaceableObject.Orientation.Back && isHorizontal()) || (placeableObject.facing == PlaceableObject.Orientation.Right && !isHorizontal())) {
			RunwayLights.flipX = !IsLeftToRight();
		} else {
			RunwayLights.flipX = IsLeftToRight();
			isLandingFromLeft = !RunwayLights.flipX;
		}
		if(!isHorizontal()) {
			RunwayLights.flipX = !RunwayLights.flipX;
			isLandingFromLeft = !RunwayLights.flipX;
		}
	}

	/// <summary>
	/// Score for the best end: the smaller magnitude of the centre-to-end offset, with its sign set
	/// by landing, plus the average wind.
	/// </summary>
	public float BestWindVector(bool landing = true) {
		float mp = landing ? (float)1.0 : -1;
		float e1 = (mp * (Vector2)placeableObject.collider.bounds.center - endpoints[0] * mp + Wind.avgVector).magnitude;
		float e2 = (mp * (Vector2)placeableObject.collider.bounds.center - endpoints[1] * mp + Wind.avgVector).magnitude;
		return Mathf.Min(e1, e2);
	}

	/// <summary>
	/// Also refreshes the cached endpoints through Endpoints().
	/// </summary>
	public bool IsLeftToRight(bool landing = true) {
		List<Vector2> eps = Endpoints();
		float e1 = (eps[0] - eps[1] - Wind.avgVector).magnitude;
		float e2 = (eps[1] - eps[0] - Wind.avgVector).magnitude;
		return e1 < e2;
	}

	/// <summary>
	/// For landing, each candidate sums the vector from the end to the centre with the wind.
	/// Example: centre (0,0), ends (44,0) and (-45,0), wind (5,0) gives 39 against 50, so the end
	/// at x 44 is chosen.
	/// </summary>
	public Vector2 BestWindEndpoint(bool landing = true) {
		float mp = landing ? (float)1.0 : -1;
		float e1 = (mp * (Vector2)placeableObject.collider.bounds.center - endpoints[0] * mp + Wind.avgVector).magnitude;
		float e2 = (mp * (Vector2)placeableObject.collider.bounds.center - endpoints[1] * mp + Wind.avgVector).magnitude;
		return e1 < e2 ? endpoints[0] : endpoints[1];
	}

	/// <summary>
	/// The first point sits one unit in from the positive edge, and the second sits on the negative
	/// edge. The result also replaces the cached field.
	/// </summary>
	List<Vector2> Endpoints() {
		List<Vector2> endpoints = new List<Vector2>();
		if(isHorizontal()) {
			endpoints.Add((Vector2)placeableObject.collider.bounds.center + new Vector2(placeableObject.collider.bounds.extents.x - 1, 0));		
			endpoints.Add((Vector2)placeableObject.collider.bounds.center + new Vector2(-1 * placeableObject.collider.bounds.extents.x, 0));		
		} else {
			endpoints.Add((Vector2)placeableObject.collider.bounds.center + new Vector2(0, placeableObject.collider.bounds.extents.y - 1));		
			endpoints.Add((Vector2)placeableObject.collider.bounds.center + new Vector2(0, -1 * placeableObject.collider.bounds.extents.y));			
		}
		this.endpoints = endpoints;
		return endpoints;
	}

	/// <summary>
	/// Rotation that turns local +y to point outward past the given end: 90 for left, 270 for
	/// right, 180 for below, 0 for above.
	/// </summary>
	Vector3 EulerRotationForEndpoint(Vector2 endpoint) {
		Vector2 delta = endpoint - (Vector2)placeableObject.collider.bounds.center;
		if(Math.Abs(delta.x) > Mathf.Abs(delta.y)) {
			if(delta.x < 0)
				return new Vector3(0f, 0f, 90f);
			else
				return new Vector3(0f, 0f, 270f);
		} else {
			if(delta.y < 0)
				return new Vector3(0f, 0f, 180f);
			else
				return new Vector3(0f, 0f, 0f);
		}
	}

	/// <summary>
	/// Landing reverses the path so that it ends at the chosen runway end instead of starting
	/// there.
	/// </summary>
	public List<Vector2> GeneratePath(bool landing = true) {
		var path = TransformPath(GenerateFlightCurve(), BestWindEndpoint(landing));
		if(landing)
			path.Reverse();
		return path;
	}

	/// <summary>
	/// Rotates each point in place, then moves it to origin; the same list is returned.
	/// </summary>
	List<Vector2> TransformPath(List<Vector2> path, Vector2 origin) {
		var rotation = Quaternion.Euler(EulerRotationForEndpoint(origin));
		for(var i = 0; i < path.Count; ++i) {
			path[i] = (Vector2)(rotation * (Vector3)path[i]) + origin;
		}
		return path;
	}

	/// <summary>
	/// Builds a climb-out in local space with +y pointing away from the runway. P3 is random within
	/// x from 0 to h/2 and y from 30 to 30+h. P1 sits above the start at 90% of P3's height, and P2
	/// pulls back from P3 by half of P3 weighted by the rise and run shares. About 26 samples are
	/// taken, then one extra point is added along the last segment's slope, with the map diagonal
	/// as its scale.
	/// </summary>
	List<Vector2> GenerateFlightCurve() {
		float steps = 25f;
		float offset = 100f;
		Vector2 P0;
		Vector2 P1;
		Vector2 P2;
		Vector2 P3;


		float runwayLength = Mathf.Sqrt(Mathf.Pow(Game.current.size_x,2) + Mathf.Pow(Game.current.size_y,2));
		float h = UnityEngine.Random.Range(2f, 4f);
		Rect hDeltaOffsetRectangle = new Rect(new Vector2(0f, 30), new Vector2(h * 0.5f, h));

		P0 = P1 = Vector2.zero;
		P3 = P2 = (P0 + new Vector2(UnityEngine.Random.Range(hDeltaOffsetRectangle.min.x, hDeltaOffsetRectangle.max.x), UnityEngine.Random.Range(hDeltaOffsetRectangle.min.y, hDeltaOffsetRectangle.max.y)));
		var slope = P3.y - P0.y - hDeltaOffsetRectangle.position.y;
		var run = P3.x - P0.x - hDeltaOffsetRectangle.position.x;
		var normalizedSlope = slope / (slope + run);
		var normalizedRun = run / (slope + run);
		P1 = new Vector2(0, P3.y * 0.9f); // 90% of the way to p3.y
		P2 = P3 + new Vector2(P3.x * (-0.5f * normalizedRun), P3.y * (-0.5f * normalizedSlope));
		Vector2 temp = Vector2.zero, lastPoint = temp;
		List<Vector2> pathList = new List<Vector2>();
		for(float i = 0f; i <= 1; i += 1 / steps) {
			lastPoint = temp;
			pathList.Add(temp = CalculateBezierPoint(i, P0, P1, P2, P3));
		}
		float mTempNext = (temp.y - lastPoint.y) / (temp.x - lastPoint.x);
		pathList.Add(temp + new Vector2(runwayLength / (1 + mTempNext) , runwayLength / (1 + mTempNext) * mTempNext));
		
		// Mirrors the curve across the y axis half the time.
		if(RandomInstance.rand.NextDouble() < 0.5) {
			for(int i = 0; i < pathList.Count; i++) {
				pathList[i] = pathList[i].Times(new Vector2(-1, 1));
			}
		}

		// Lifts the curve by offset and puts a point at the origin in front, so that after
		// TransformPath the path begins exactly at the runway end.
		if(offset > 0) {
			for(int i = 0; i < pathList.Count; ++i) {
				pathList[i] += new Vector2(0, offset);
			}
			pathList.Insert(0, Vector2.zero);
		}

		return pathList;
	}

	/// <summary>
	/// Cubic Bernstein form; at t of 0.5 the four weights are 0.125, 0.375, 0.375 and 0.125.
	/// </summary>
	public Vector2 CalculateBezierPoint(float t, Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3) {
		float num = 1 - t;
		float num2 = t * t;
		float num3 = num * num;
		float num4 = num3 * num;
		float num5 = num2 * t;
		
		Vector2 result = num4 * p0;
		result += 3 * num3 * t * p1;
		result += 3 * num * num2 * p2;
		result += num5 * p3;
		
		return result;
	}

	GameObject IFunctionalObject.gameObject
	{
		get
		{
			return base.gameObject;
		}
	}
}
