/*
 * Base behaviour for a placed object that passengers queue for and use, optionally with staff
 * attending. A passenger enters through Subscribe, which asks the SmartQueueManager to place it in
 * a queue. Each Update moves the next queued passenger into curAgents when capacity, staffing and
 * the enter lock allow, and fires Current_Enter. The passenger then reports "Ready_Enter" through
 * HandleEvent and moves into readyAgents, where t_start accumulates its time until
 * Ready_FixedUpdate or a "Ready_Exit" message leads to Unsubscribe. Markers are handed out lazily
 * to current passengers, and GetData/ReturnData snapshot and restore this state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public abstract class SmartObject : MonoBehaviour, IFunctionalObject, IJsonSaveable {
	#region data
    public bool acceptsQueueGeometry;
    public bool requiresStaff;
    public bool queueEnabled = true;
    /// <summary>
    /// Maximum number of passengers in curAgents at once; AtCapacity compares against it.
    /// </summary>
    public int concurrency = 1;
    /// <summary>
    /// Value WorkPriority gives a staff member when no other staff is reserved here; otherwise it
    /// gives 0.
    /// </summary>
    public int workSortOrder = 100;

    [NonSerialized]
    public PlaceableObject placeableObject;
    [NonSerialized]
    public NetworkAttachable connection;
    [NonSerialized]
    public bool isShuttingDown;
    [NonSerialized]
    public SmartQueueManager manager;

    /// <summary>
    /// One dictionary reused by every Effects call, which clears it first, so a caller holding the
    /// result sees it overwritten on the next call.
    /// </summary>
    protected Dictionary<Type, float> effects = new Dictionary<Type, float>();

    public int nCurrent { get { return curAgents.Count; } }
    public int nReady { get { return readyAgents.Count; } }
    public int nStaffMembers { get { return reservedStaff.Count; } }
    /// <summary>
    /// Staff heading here or already present; Staff_Arrived keeps readyStaff a subset of this list.
    /// </summary>
    public List<Agent.Staff> reservedStaff = new List<Agent.Staff>();
    public List<Agent.Staff> readyStaff = new List<Agent.Staff>();
    /// <summary>
    /// Passengers taken out of the queues and being served; readyAgents is the subset that has
    /// signalled Ready_Enter.
    /// </summary>
    public List<Agent.Passenger> curAgents = new List<Agent.Passenger>();
    protected List<Agent.Passenger> readyAgents = new List<Agent.Passenger>();
    /// <summary>
    /// Seconds each ready passenger has spent ready, set to 0 in Ready_Enter and grown in
    /// Ready_FixedUpdate.
    /// </summary>
    protected Dictionary<Agent.Passenger,float> t_start = new Dictionary<Agent.Passenger, float>();
    /// <summary>
    /// Maps a passenger to an index into allMarkers, so each marker is held by at most one
    /// passenger.
    /// </summary>
    private Dictionary<Agent.Passenger,int> assignedMarkers = new Dictionary<Agent.Passenger, int>();
    private List<Marker> allMarkers = new List<Marker>();

    public GameEvent broadcast;

    /// <summary>
    /// GameTimer.Second before which Update admits no new passenger; Ready_Exit sets it to now plus
    /// currentEnterLockDuration.
    /// </summary>
    private int currentEnterLockRelease = 0;
    public virtual int currentEnterLockDuration { get { return 120; } }

    /// <summary>
    /// Starts at 1 and subtracts fixed amounts; with geometry queues and two or more reserved
    /// staff, 1 - 0.2 - 0.3 gives 0.5.
    /// </summary>
    public float WaitScale {
        get {
            float scale = 1f;
            if (manager.isGeometry)
                scale -= 0.2f;
            if (requiresStaff && nStaffMembers > 1)
                scale -= 0.3f;
            return scale;
        }
    }

    [NonSerialized]
    public AdhocQueueGeometry adhocGeometry;
    #endregion


    /// <summary>
    /// Snapshot used by GetData and ReturnData; the staff and agent lists are shared by reference,
    /// t_start is a list in readyAgents order, and marked is indexed by marker index.
    /// </summary>
    protected class SmartObjectData {
        public SmartQueueManager manager;
        public List<Agent.Staff> reservedStaff;
        public List<Agent.Staff> readyStaff;
        public List<Agent.Passenger> curAgents;
        public List<Agent.Passenger> readyAgents;
        public List<float> t_start;
        public Agent.Passenger[] marked;
        public bool isShuttingDown;
    }

    /// <summary>
    /// Fills the passed object when one is given, otherwise a new one. The marker array is sized to
    /// allMarkers after loading them, and each assigned passenger is placed at its marker index.
    /// </summary>
    public virtual object GetData(object obj=null) {
        SmartObjectData data;
        if (obj == null)
            data = new SmartObjectData ();
        else
            data = obj as SmartObjectData;
        data.manager = manager;
        data.reservedStaff = this.reservedStaff;
        data.readyStaff = this.readyStaff;
        data.curAgents = this.curAgents;
        data.readyAgents = this.readyAgents;
        data.isShuttingDown = this.isShuttingDown;

        LoadAllMarkers();
        data.marked = new Agent.Passenger[allMarkers.Count];
        foreach(KeyValuePair<Agent.Passenger, int> a in assignedMarkers)
            data.marked[a.Value] = a.Key;

        // Times are written in readyAgents order because ReturnData reads them back by position in
        // that same order.
        data.t_start = new List<float>();
        foreach (var agent in readyAgents)
            data.t_start.Add(t_start[agent]);

        return data;
    }

    /// <summary>
    /// Adopts the saved lists directly, then rebuilds assignedMarkers from the non-null array slots
    /// and t_start by walking readyAgents with a running index.
    /// </summary>
    public virtual void ReturnData(object obj) {
        SmartObjectData data = obj as SmartObjectData;
        this.manager = data.manager;
        this.reservedStaff = data.reservedStaff;
        this.readyStaff = data.readyStaff;
        this.curAgents = data.curAgents;
        this.readyAgents = data.readyAgents;
        this.isShuttingDown = data.isShuttingDown;
        assignedMarkers.Clear();
        for (var i = 0; i < data.marked.Length; i++) {
            if (data.marked[i] != null)
                assignedMarkers[data.marked[i]] = i;
        }

        t_start.Clear();
        int idx = 0;
        foreach (var agent in readyAgents) {
            if (agent == null) continue;
            t_start[agent] = data.t_start[idx++];
        }
    }

    public bool isReadyAgent(Agent.Passenger what) {
        return readyAgents.Contains(what);
    }

	#region “Adhoc” Interactions

	/// <summary>
	/// Adds the staff member once; repeated calls leave the list unchanged.
	/// </summary>
	public void Staff_OMW(Agent.Staff staff){
		if(!reservedStaff.Contains(staff))
			reservedStaff.Add(staff);
	}

	/// <summary>
	/// Also reserves the staff member, so a staff member can arrive without announcing itself
	/// first.
	/// </summary>
	public void Staff_Arrived(Agent.Staff staff){
		if(!readyStaff.Contains(staff)){
			Staff_OMW(staff);
			readyStaff.Add(staff);
		}
	}

    /// <summary>
    /// Keeps the reservation, so the staff member still counts in nStaffMembers and WaitScale while
    /// away.
    /// </summary>
    public void Staff_TemporaryLeave(Agent.Staff staff) {
        if (readyStaff.Contains(staff))
            readyStaff.Remove(staff);
    }

    public void Staff_Leave(Agent.Staff staff) {
        reservedStaff.Remove(staff);
        readyStaff.Remove(staff);
    }

    /// <summary>
    /// Counts the other reserved staff; for example, alone and reserved gives 0 others and returns
    /// workSortOrder (100 by default), while with one more reserved it returns 0.
    /// </summary>
    public virtual int WorkPriority(Agent.Staff staff) {
        var staffCount = reservedStaff.Contains(staff)?nStaffMembers-1:nStaffMembers;
        return (staffCount == 0 ? workSortOrder : 0);
    }

    public virtual void Staff_Working(Agent.Staff staff, float seconds) { }
	#endregion

    /// <summary>
    /// True once at least one staff member is present, or always when no staff is required.
    /// </summary>
    public bool IsStaffed() {
        return !requiresStaff || readyStaff.Count > 0;
    }

    /// <summary>
    /// Needs one present staff member per ready passenger plus one free; 2 staff with 1 ready
    /// passenger passes, 1 with 1 does not.
    /// </summary>
    private bool StaffMemberReady() {
        if(!requiresStaff)
            return true;
        return readyStaff.Count - readyAgents.Count > 0;
    }

	/// <summary>
	/// Builds a multi-line debug text of staff, capacity, agent counts, marker assignments and the
	/// manager's queues.
	/// </summary>
	public virtual string Inspect(GameObject tab) {
        string str = "工作人员(inc):"+(reservedStaff.Count-readyStaff.Count) +
            "\nStaff (ready): " + readyStaff.Count + 
            "\nAtCapacity: " + AtCapacity() +
            " max="+concurrency +
            "\nShuttingDown: " + isShuttingDown +
            "\nStaffMemberReady:" + StaffMemberReady() +
            "\ncurAgents: " + curAgents.Count +
            "\nreadyAgents: " + readyAgents.Count +
			"\n\n";
        str += "<b>Markers</b>: "+assignedMarkers.Count+" of "+allMarkers.Count+" assigned\n";
        foreach(var m in assignedMarkers)
            str += " - at "+(Vector2)allMarkers[m.Value].worldPosition() + " by pax="+(Vector2)m.Key.transform.position+"\n";
        str += "\n";
		str += manager.Inspect();
		return str;
	}

	/// <summary>
	/// Creates the manager in Priority mode and caches sibling components; placeableObject and
	/// connection stay null when those components are absent.
	/// </summary>
	protected virtual void Awake(){
		manager = new SmartQueueManager(this, SmartQueueManager.Mode.Priority);
        placeableObject = this.gameObject.GetComponent<PlaceableObject>();
        connection = this.GetComponent<NetworkAttachable>();
	}

	protected virtual void Start(){}

	/// <summary>
	/// Undoes the registrations made in OnConstructionComplete, sends every current passenger
	/// "Kicked", then removes each queue from the manager.
	/// </summary>
	protected virtual void OnDestroy(){
		// abort if we're currently destroying the whole game scene!
		if(Game.isQuitting) return;

		ObjectCache.instance.smartObjects.Remove(this);
        FunctionalObjectManager.UnRegister(this);

        if(this is IAssignable) {
            Game.current.assignments.RemoveAllAssignments(this as IAssignable);
            Game.current.assignments.Deregister(this as IAssignable);
        }

        KickAll();

        // Iterates a copy because RemoveQueue changes manager.queues during the loop.
        new List<SmartQueue>(manager.queues).ForEach(e => {
            manager.RemoveQueue(e);
        });
	}

	// Fired after placeable constructs the object
	public virtual void OnConstructionComplete(){
		if(!ObjectCache.instance.smartObjects.Contains(this))
			ObjectCache.instance.smartObjects.Add(this);
        if (placeableObject != null) {
            adhocGeometry = new AdhocQueueGeometry(this);
        }

        if(this is IAssignable)
            Game.current.assignments.Register(this as IAssignable);

        FunctionalObjectManager.Register(this);
	}

    /// <summary>
    /// Leaves the given agent out of the count when it is already current; with concurrency 1 and
    /// that agent as the sole current one, the count is 0 and AtCapacity is false.
    /// </summary>
    public int nCurrentExcluding(Agent.Passenger agent = null) {
        if (agent != null && curAgents.Contains(agent))
            return nCurrent - 1;
        return nCurrent;
    }

    public bool AtCapacity(Agent.Passenger agent = null) {
        return nCurrentExcluding(agent) >= concurrency;
    }

	/// <summary>
	/// Rejects while shutting down, unbuilt or not functional, and when the object is in the secure
	/// area but the passenger is not, unless the object lowers the passenger's security need.
	/// </summary>
	public virtual bool IsAvailable(Agent.Passenger agent) {
        if (isShuttingDown)
            return false;
        if (placeableObject != null && placeableObject.constructionState != PlaceableObject.ConstructionState.Finished)
            return false;
        if (!IsFunctional())
            return false;

        if(!agent.InSecureArea() && InSecureArea() && !improvesSecurityNeed(agent))
			return false;

		// With queueing enabled, availability depends only on the manager having a queue type the
		// agent accepts; capacity is then handled by queueing.
		return (queueEnabled ? manager.CanAcceptAgent(agent) : !AtCapacity());
	}

	/// <summary>
	/// A negative Security effect means using the object lowers that need.
	/// </summary>
	public bool improvesSecurityNeed(Agent.Passenger agent){
		return (Effects(agent).ContainsKey(typeof(Needs.Security)) && Effects(agent)[typeof(Needs.Security)]<0);
	}

	/// <summary>
	/// Fills the static ignored list on the first call only. A passenger in the secure area asking
	/// for an object outside it gets a Security effect of +0.5.
	/// </summary>
	public virtual Dictionary<Type, float> Effects(Agent.BaseAgent agent){
		effects.Clear ();
        if (ignored.Count == 0) {
            ignored.Add(typeof(Needs.Security));
            ignored.Add(typeof(Needs.BoardFlight));
            ignored.Add(typeof(Needs.Boredom));
            ignored.Add(typeof(Needs.Frustration));
        }

		// pax requesting us
		if((agent as Agent.Passenger).InSecureArea() && !InSecureArea())
			effects[typeof(Needs.Security)] = 0.5f;

		return effects;
	}
    /// <summary>
    /// Shared by all smart objects and filled lazily by Effects.
    /// </summary>
    public static List<System.Type> ignored = new List<System.Type>();

    /// <summary>
    /// An agent already current succeeds with a null spot. Otherwise the agent must be available
    /// and accepted by the manager, after which Update runs at once so a free slot is filled
    /// without waiting a frame.
    /// </summary>
    public bool Subscribe(Agent.Passenger agent, out SmartQueue.Spot spot) {
        spot = null;

        if(curAgents.Contains(agent)) {
            agent.Log("SmartObject::Subscribe, curAgents already contains agent");
            return true;
        }

        if (IsAvailable(agent) && manager.AddElement(agent, out spot)) {
            agent.Log("SmartObject::Subscribe, added to queue");
            Update();
            return true;
        }

        return false;

    }

    /// <summary>
    /// Extra admission condition checked by Update; subclasses can hold back entry.
    /// </summary>
    protected virtual bool CanCurrentEnter () { return true; }

    /// <summary>
    /// Admits at most one passenger per call. The enter lock applies only when acceptsQueueGeometry
    /// is set and no queue has geometry; for example, a Ready_Exit at second 500 with duration 120
    /// blocks admission until second 620.
    /// </summary>
    protected virtual void Update() {
		if (!AtCapacity() && !isShuttingDown && StaffMemberReady () && CanCurrentEnter ()) {
            if(manager.isGeometry || !acceptsQueueGeometry || GameTimer.Second >= currentEnterLockRelease) {
				var nextAgent = manager.GetNext ();
				if (nextAgent != null) {
					curAgents.Add (nextAgent);
					Current_Enter (nextAgent);
				}
			}
		}

        // In the editor or debug builds, a current agent whose prefab guid is negative is logged
        // with its debug history and unsubscribed.
        if((UnityEngine.Application.isEditor || Debug.isDebugBuild) && curAgents != null && curAgents.Count > 0 && curAgents[0] != null && curAgents[0].prefab != null && curAgents[0].prefab.guid < 0) {
            Debug.LogError("WE HAVE A POOLED AGENT THAT IS CURRENT.  THIS IS BAD.  LOG FOLLOWS: \n"+curAgents[0].debug.Join(e => e, "\n"));
            Unsubscribe(curAgents[0]);
        }

        // Walks backwards because Unsubscribe removes entries from readyAgents inside the loop.
        for (int idx=readyAgents.Count-1; idx>=0; idx--) {
            var readyAgent = readyAgents[idx]; // do not remove yet as FixedUpdate may request its removal
            if(readyAgent != null && Ready_FixedUpdate(readyAgent))
                Unsubscribe(readyAgent);
        }
	}

	protected virtual void Current_Enter(Agent.Passenger agent){
        agent.HandleEvent(this, "Current_Enter", null);
	}

    /// <summary>
    /// Loads passenger-usable markers only while the list is empty, skipping staff-only and
    /// position-only markers; with no placeable or no eligible markers it retries on every call.
    /// </summary>
    private void LoadAllMarkers() {
        if (placeableObject != null && allMarkers.Count == 0) {
            foreach(var m in placeableObject.Markers()) {
                if(m.receiverType != Marker.ReceiverType.StaffOnly && m.receiverType != Marker.ReceiverType.PositionOnly)
                    allMarkers.Add(m);
        	}
        }
    }

    /// <summary>
    /// Returns the agent's marker if it holds one. Otherwise only a current agent gets a random
    /// free marker, and null is returned when none is free or the agent is not current.
    /// </summary>
    public Marker FindMarker(Agent.Passenger agent) {
        LoadAllMarkers();

        if(assignedMarkers.ContainsKey(agent)) {
            agent.Log("FindMarker "+name+" [EXISTS="+allMarkers[assignedMarkers[agent]].worldPosition()+"] all="+allMarkers.Count+" assigned="+assignedMarkers.Count + " isCurrentAgent="+curAgents.Contains(agent));
            return allMarkers[assignedMarkers[agent]];
        } else if(assignedMarkers.Count < allMarkers.Count && curAgents.Contains(agent)) {
            List<int> unassigned = new List<int>();
            for(int idx=0; idx<allMarkers.Count; idx++)
                if(!assignedMarkers.ContainsValue(idx))
                    unassigned.Add(idx);

            if(unassigned.Count > 0) {
                int chosen = unassigned[UnityEngine.Random.Range(0, unassigned.Count)];
                assignedMarkers[agent] = chosen;
                agent.Log("FindMarker "+name+" [RESERVED="+allMarkers[chosen].worldPosition()+"] all="+allMarkers.Count+" assigned="+assignedMarkers.Count + " isCurrentAgent="+curAgents.Contains(agent));
                return allMarkers[chosen];
            }
        }

        agent.Log("FindMarker "+name+" [FAILED] all="+allMarkers.Count+" assigned="+assignedMarkers.Count + " isCurrentAgent="+curAgents.Contains(agent) + " cur="+curAgents.Count + " rdy="+readyAgents.Count);
        return null;
    }

    public void ReleaseMarker(Agent.Passenger agent) {
        assignedMarkers.Remove(agent);
    }

	/// <summary>
	/// Restarts the agent's ready time at zero.
	/// </summary>
	protected virtual void Ready_Enter(Agent.Passenger agent){
		agent.Log("SmartObject::Ready_Enter");
        t_start[agent] = 0f;
	}

	/// <summary>
	/// Returning true asks Update to unsubscribe the agent; the base version never does, so the
	/// agent stays ready until a "Ready_Exit" message arrives.
	/// </summary>
	protected virtual bool Ready_FixedUpdate(Agent.Passenger agent){
        t_start[agent] += GameTimer.secondsDelta;
		return false;
	}

	/// <summary>
	/// Notifies the agent, frees its marker and time, and ends a shutdown once no passenger is
	/// current. It also starts the enter lock.
	/// </summary>
	protected virtual void Ready_Exit(Agent.Passenger agent){
		agent.Log("SmartObject::Ready_Exit");
        agent.HandleEvent(this, "Ready_Exit", null);
        ReleaseMarker(agent);
        if(t_start.ContainsKey (agent))
            t_start.Remove (agent);
        if (isShuttingDown && curAgents.Count == 0)
            isShuttingDown = false;

        currentEnterLockRelease = GameTimer.Second + currentEnterLockDuration;
    }

	public virtual PassengerTask GetTask(Agent.Passenger agent){return null;}

	/// <summary>
	/// "Ready_Enter" counts only for a current agent that is not yet ready, so a repeat is ignored;
	/// "Ready_Exit" counts only for a ready one.
	/// </summary>
	public void HandleEvent(Agent.Passenger agent, string message) {
		if(message == "Ready_Enter" && curAgents.Contains(agent) && !readyAgents.Contains(agent)) {
            agent.HandleEvent(this, "Ready_Enter", null);
            readyAgents.Add(agent);
			Ready_Enter(agent);
		}
		if(message == "Ready_Exit" && curAgents.Contains(agent) && readyAgents.Contains(agent))
            Unsubscribe (agent);
	}

    /// <summary>
    /// Removes the agent from curAgents before Ready_Exit runs, so the shutdown check there sees
    /// the departure.
    /// </summary>
    public void Unsubscribe(Agent.Passenger agent) {
        if(curAgents.Contains(agent)) {
            curAgents.Remove(agent);
            ReleaseMarker(agent);
        }
        if(readyAgents.Contains(agent)) {
            readyAgents.Remove(agent);
            Ready_Exit(agent);
        }
    }


    /// <summary>
    /// Only sends "Kicked"; iterating from the end keeps indices valid if handling the event
    /// removes the agent from curAgents.
    /// </summary>
    public void KickAll() {
        for(int idx=curAgents.Count-1; idx>=0; idx--) {
            Agent.Passenger agent = curAgents[idx];
            if(agent != null)
                agent.HandleEvent(this, "Kicked", null);
        }
    }

    /// <summary>
    /// Travel time plus expected wait. For example, a distance of 10 at speed 2 with a wait of 3
    /// gives 8. With queue geometry, the distance is measured to the last point of the queue path.
    /// </summary>
    public float ComparableCost(Agent.Passenger agent) {
        float dist = Vector3.Distance(agent.transform.position, this.transform.position);
        float wait = 0;
        SmartQueue smartQueue;
        if((smartQueue = manager.FindShortestQueueForAgent(agent)) != null) {
            // An empty queue on an object with free capacity means no wait.
            wait = (smartQueue.Count() == 0 && !AtCapacity()) ? 0.0f : smartQueue.AverageWaitTime(null);

            if(smartQueue.geometry != null)
                dist = Vector3.Distance(agent.transform.position, new Vector3(smartQueue.geometry.path.Last.Value.x, smartQueue.geometry.path.Last.Value.y, this.transform.position.z));
        }
        return dist / agent.mm.speed + wait;
    }

    /// <summary>
    /// Returns game coordinates: the last point of the chosen queue's path when it has geometry,
    /// otherwise PseudoMarker converted from world coordinates.
    /// </summary>
    public Vector2 GetInitialMovementTarget(Agent.Passenger agent, SmartQueue bestQueue = null, bool isBestQueueFiguredOutBeforehand = false) {
        if(!isBestQueueFiguredOutBeforehand)
            bestQueue = manager.FindShortestQueueForAgent(agent);

        if(bestQueue != null && bestQueue.geometry != null)
            return bestQueue.geometry.path.Last.Value;
        else
            return Game.current.WorldToGameCoords(PseudoMarker(agent));
    }

    /// <summary>
    /// Uses the centre of the object's Renderer bounds, so the object needs a Renderer.
    /// </summary>
    public Vector2 GameCoord() {
        return Game.current.WorldToGameCoords(transform.gameObject.GetComponent<Renderer>().bounds.center);
    }

    /// <summary>
    /// Without a PlaceableObject, the object covers just the tile under its transform.
    /// </summary>
    public List<Vector2> CoveredGameTiles() {
        if(GetComponent<PlaceableObject>() == null) {
            var ret = new List<Vector2>();
            ret.Add(Game.current.WorldToGameCoords(transform.position));
            return ret;
        }

        return placeableObject.CoveredGameTiles();
    }

	// Used in IAssignable
    public Vector2 PseudoMarker(Agent.BaseAgent agent) {
        if(placeableObject != null) {
        	if(placeableObject.OriginalPosition != placeableObject.transform.position)
                return placeableObject.OriginalPosition;

	        // move players to reasonable spot in front of desks or infront of a behind an object
	        // pick a random marker that doesn't stick out into a wall
	        List<Marker> e = placeableObject.GetPossibleMarkers(agent);
	        if(e.Count > 0) {
	            foreach(Marker m in e) {
	            if(Game.current.Map().IsProperty (
	                 Cell.Property.Walkable,
	                 Game.current.WorldToGameCoords(m.worldPosition())
	            ))
	                return m.worldPosition();
	            }
	        }
        }
        return transform.position;
    }

    public SmartQueue FindShortestQueueForAgent(Agent.Passenger agent){
        return manager.FindShortestQueueForAgent(agent);
    }

    /// <summary>
    /// Distance in game coordinates; bestQueue is taken as already chosen, so a null queue falls
    /// back to PseudoMarker.
    /// </summary>
    public float GetDistance(Agent.Passenger agent, SmartQueue bestQueue){
        return Vector2.Distance(Game.current.WorldToGameCoords(agent.transform.position),GetInitialMovementTarget(agent, bestQueue,true));
    }

    /// <summary>
    /// A current agent waits 0. An agent already queued alone waits 0, otherwise its own estimate
    /// is asked for. A newcomer gets the queue's general average, or 0 for an empty queue.
    /// </summary>
    public float GetQueueWaitTime(Agent.Passenger agent, SmartQueue bestQueue) {
        if (curAgents.Contains(agent))
            return 0.0f;

        if(bestQueue != null) {
            if(bestQueue.Contains(agent)) {
                return bestQueue.Count() > 1 ? bestQueue.AverageWaitTime(agent) : 0.0f;
            }

            return bestQueue.Count() > 0 ? bestQueue.AverageWaitTime(null) : 0.0f;
        }

		return 0;
	}

    /// <summary>
    /// Counts queued plus current passengers, minus the agent if it is queued; 3 queued including
    /// the agent plus 1 current gives 3.
    /// </summary>
    public float GetQueueSize(Agent.Passenger agent, SmartQueue bestQueue) {
        if (curAgents.Contains(agent))
            return 0;

        if (bestQueue != null)
            return bestQueue.Count() + curAgents.Count - (bestQueue.Contains(agent) ? 1 : 0);
        return curAgents.Count;
    }

    /// <summary>
    /// Counts current passengers only, not those waiting in queues.
    /// </summary>
    public int QueueCount() {
        return curAgents.Count;
    }

    /// <summary>
    /// Decided by the first covered tile alone; no tiles or an invalid position counts as not
    /// secure.
    /// </summary>
    public bool InSecureArea() {
        List<Vector2> tiles = CoveredGameTiles();
        if(tiles.Count == 0 || !tiles[0].IsValidMapPosition())
            return false;

        return Game.current.Map().IsSecure(tiles[0]);
    }

    /// MENUS

    public void ChangeQueuePriority(int new_mode_int) {
        if(acceptsQueueGeometry)
            manager.SetMode((new_mode_int==0 ? SmartQueueManager.Mode.FIFO : SmartQueueManager.Mode.Priority));
    }

    /// <summary>
    /// Shows assignment lines and adds a button that opens assignment editing, only for assignable
    /// objects that accept queue geometry.
    /// </summary>
    public virtual void InspectActivate(GameObject tab) {
        if(acceptsQueueGeometry && this is IAssignable) {
            Game.current.assignments.ShowAssignmentLines(this as IAssignable, true);
            tab.GetComponent<UITab>().AddButton("分配至……", delegate () {
                Game.current.assignments.EditAssignments(this as IAssignable);
            });
        }
    }

    public virtual void InspectDeactivate() {
        if(this is IAssignable)
            Game.current.assignments.ShowAssignmentLines(this as IAssignable, false);
    }

    public List<string> FunctionalErrors { get; set; }
    GameObject IFunctionalObject.gameObject { get {return this.gameObject;} }
    GameObject IJsonSaveable.gameObject { get {return this.gameObject;} }

    /// <summary>
    /// Returns the cached result unless realtime is set or nothing is cached yet. The base
    /// recomputation finds no errors, so the object counts as functional.
    /// </summary>
    public virtual bool IsFunctional(bool realtime = false) {
        if(!realtime && FunctionalErrors != null)
            return FunctionalErrors.Count == 0;

        FunctionalErrors = new List<string>();

        return FunctionalErrors.Count == 0;
    }

    /// <summary>
    /// Returns the zone of the first footprint tile that has one, or of the transform's tile when
    /// the object is not placeable.
    /// </summary>
    public Zone GetZone() {
        if(placeableObject != null) {
            foreach(Vector2 v in placeableObject.footprintV2) {
                Zone z;
                if((z = Zone.FindAt(v)) != null)
                    return z;
            }
        }
        else {
            Zone z;
            if((z = Zone.FindAt(Game.current.WorldToGameCoords(transform.position))) != null)
                return z;
        }

        return null;
    }

    /// <summary>
    /// With a geometry queue, returns the zone containing the path's last point, or null, without
    /// falling back to the object's own zone.
    /// </summary>
    public Zone GetZone(Agent.Passenger agent) {
        SmartQueue smartQueue;
        if((smartQueue = manager.FindShortestQueueForAgent(agent)) != null && smartQueue.geometry != null) {
            foreach(var z in Game.Instance().Map().zones) {
                if(z.Contains(smartQueue.geometry.path.Last.Value))
                    return z;
            }
            return null;
        }
        else
            return GetZone();
    }

    /// <summary>
    /// Mean of the per-queue averages; the manager always holds at least one queue after
    /// construction or any RemoveQueue call.
    /// </summary>
    public float AverageWait() {
        float totalWait = 0;
        foreach(var queue in manager.queues) {
            totalWait += queue.AverageWaitTime(null);
        }
        return totalWait / manager.queues.Count;
    }

    public Vector2 VisualCenter() {
        var newCenter = new Vector2();
        var occupiedTiles = CoveredGameTiles();
        foreach(var tile in occupiedTiles) {
            newCenter += tile;
        }

        newCenter += new Vector2(1.5f, 1.5f);
        return newCenter / occupiedTiles.Count;
    }
}
