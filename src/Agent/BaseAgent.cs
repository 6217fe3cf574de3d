using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System;
using Vectrosity;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using MonsterLove.StateMachine;

namespace Agent
{
	public class BaseAgent :
		MonoBehaviour, IJsonSaveable, ICustomHover
	{
		//For Inspection System
		public virtual string Hover_Heading() { return name; }
		public virtual string Hover_SubHeading() { return string.Empty; }
		public virtual string Hover_OtherText() { return string.Empty; }

		public enum State
		{
			None, Initializing, Idle, Unable, DelayedCheckNeeds, CheckNeeds, SatisfyNeeds, ProcessActionQueue, UseTrashCan, WaitFood, EatFood,

			LeaveAirport,
			GetBags,
			GetPickedUp,
			InitialApproach,
			FinalApproach,
			Landing,
			Rollout,
			TaxiToRunway,
			ReserveRunway,
			Takeoff,

			LeaveAirportPlane,
			TaxiToGate,
			WaitForGate,
			DockAtGate,
			LeaveGate,
			/// END PLANE

			/// START TUG
			InboundDropoff, // from train, add baggage to truck
			InboundPickup, // get to train, get off cart

			Dropoff, Pickup,

			Leaving,
			Driving,
			TransferBags,
			Spawned,
			ReturnToHome,

			TransferFuel,

			MoveToZone,
			/// <summary>
			/// Explicit value 40 pins MoveBoxToZone and renumbers every following member; values
			/// before it are implicit, so inserting a member above it can collide with or shift
			/// saved numbers.
			/// </summary>
			MoveBoxToZone = 40,

			CleanFloors, EmptyGarbageBin, RemoveTrashBag,

			Waiting,

			/// <summary>
			/// Task is pinned at 49 so that TaskCompleted is 50 and FindWork, MoveToWork and Work
			/// follow as 51 to 53, regardless of how many members precede it.
			/// </summary>
			Task = 49, TaskCompleted, 

			FindWork, MoveToWork, Work,

			/// <summary>
			/// RunQueue and AbortQueue use fixed large values, so they stay put when members are
			/// added above them.
			/// </summary>
			RunQueue = 10092,
			AbortQueue = 10093,
		}

		// carriedItems.Count
		public int carriedItemCount => carriedItems.Count;

		/// <summary>
		/// Only used by OnSpawn; skipped when the agent is already in Initializing, where
		/// pendingState decides the state instead.
		/// </summary>
		[NonSerialized] public State initialState = State.Idle;
		public double CreatePrice;
		public double HourlyPrice;
		public double FirePrice;
		public Sprite IconSprite;
		public string description;
		public bool canBeFired = false; 
		
		// The entity that will move this through the FSM
		[NonSerialized] public MovementManager mm;
		[NonSerialized] public StateMachine<State> fsm; // Define FSM Type since we are not deriving
		/// <summary>
		/// Set by ReturnData and applied by Initializing_Enter once the game has finished loading.
		/// </summary>
		[NonSerialized] public State pendingState; // track State assignment after levelload completes 

		[NonSerialized] public bool isFired = false;

		// protected will define what derived classes are able to access
		[NonSerialized] protected Game _game;
		[NonSerialized] public bool debugger;
		[NonSerialized] public bool IsCircled;
		[NonSerialized] protected ThoughtBubble thoughtBubble;

		// Context
		public List<Prefab> carriedItems = new List<Prefab>();
		public Dictionary<string, object> context = new Dictionary<string, object>();
		[NonSerialized] public List<string> debug = new List<string>();

		[NonSerialized] public Prefab prefab;

		///////////////
		/// EVENTS ////
		///////////////
		public GameEvent broadcast;

		public StateMachineRunner SMR;

		protected virtual void Awake()
        {
			// Make Sure we have required component on Agent
			if (mm == null)
			{
				// If we don't have one, add one
				if ((mm = GetComponent<MovementManager>()) == null)
				{
					mm = gameObject.AddComponent<MovementManager>();
				}
			}

			// Must run after the MovementManager is ensured, since state methods drive mm.
			fsm = StateMachine<State>.Initialize(this);
			_game = Game.Instance();
			prefab = GetComponent<Prefab>(); // everyone who calls Awake will have a Prefab
			
			// optional components needed
			depth_sorter = GetComponent<DepthSortByY>();
			appearance = GetComponent<AgentAppearance>();
			SMR = GetComponent<StateMachineRunner>();

			Rigidbody2D rb = GetComponent<Rigidbody2D>();
			if (rb == null){rb = gameObject.AddComponent<Rigidbody2D>();}
			// Kinematic so the body can take part in 2D trigger and collision events while physics
			// never moves it; position stays under MovementManager control.
			rb.isKinematic = true;
		}

		protected virtual void Start()
		{

		}

		public virtual void Tick()
        {
			// SMR is only fetched, never added, so an agent without a StateMachineRunner throws
			// here.
			SMR.Tick();
			DisplayCircle();
        }

		// Nicely formatted debug console
		public override string ToString()
        {
			return this.GetType() + " #" + this.guid();
        }

		// This is always called when the Agent goes into the Spawn state. 
		//	1. Adds the worker to the global list of all agents
		//	2. The 'if' statement is to determine whether we are loading from a level ('ReturnData' would have been called before this)
		//	3. Clears the Debug list
		public virtual void OnSpawn()
        {
            // Post Serialization Event;
			// Determines whether an object is coming off of a Save state or being Created. 
			// 		On Spawn => Default behavior
			// 		On ReturnData => Variables changed through Save File or possibly already set in Awake

			Game.current.agents.Add(this);

			// An agent read from a save is spawned before its data is returned and the map is set
			// up, so it waits for ReturnData, whose Initializing leads to its saved state.
			if (fsm.State != State.Initializing && ObjectPool.REGISTER_GUID_AT_INSTANTIATE)
			{
				fsm.ChangeState(initialState, StateTransition.Overwrite, true);
			}

			// Default Behavior
			if (this.debug != null) this.debug.Clear();
		}

		// Pooling is initialization. 
		public virtual void OnPool()
        {
			// IsCircled is checked rather than circle_vl, so a line left inactive after IsCircled
			// was cleared is not destroyed here.
			if(IsCircled) 
				VectorLine.Destroy(ref circle_vl);

			Game.current.agents.Remove(this);
			
			// Overwrite with the forced flag stops the running state coroutines before items are
			// cleared, so no state keeps using carried items.
			fsm.ChangeState(State.None, StateTransition.Overwrite, true);

			// If it was holding stuff, delete it.
			ClearCarriedItems();
            
			// Default behavior
			isFired = false;
            IsCircled = false;
            // Each reuse from the pool gets a new speed between 1 and 2, so pooled agents do not
            // all move in step.
            mm.speed = UnityEngine.Random.Range(1f, 2f);

			if (thoughtBubble!=null)
            {
				ObjectPool.current.Dispose(thoughtBubble.gameObject);
				thoughtBubble = null;
            }

			// Ensures agent is stopped in place upon FSM Exit (in Unity only)
			mm.StopImmediate();
		}

		protected virtual void OnDestroy()
		{
			if (Game.isQuitting || ! Game.isLoaded) { return; }

		}

		public void HandleEvent(object sender, string message, object context = null)
		{
			if (this.broadcast != null) { this.broadcast.Invoke(sender, message, context); }
		}

        public virtual object GetData(object obj = null)
        {
			BaseAgentData data;

            if (obj == null)
			{
				data = new BaseAgentData();
			}
            else
			{
				// A derived class passes its own data object so base fields are filled into it; a
				// non-BaseAgentData argument gives null and throws below.
				data = obj as BaseAgentData;
			}

			// Data source assignment
			data.state = this.fsm.State;
			// The list itself is stored, not a copy, so later changes to carriedItems also show in
			// this data object.
			data.carriedItems = this.carriedItems;
			data.isFired = this.isFired;

			return data;
		}

		// Assign data upon current data structure from JSON
		public virtual void ReturnData(object obj)
		{
			BaseAgentData data = obj as BaseAgentData;

			pendingState = data.state;
			isFired = data.isFired;
			carriedItems = data.carriedItems;
			
			foreach (var carry in carriedItems)
            {
				// Loaded items are reparented to this agent so they move with it, but they are not
				// added to the depth sorter as GrabObject does.
				carry.transform.SetParent(this.transform);
            }

			// If we don't enter Initializing, it is likely because the level is not loaded yet... but don't assume
			if (this.gameObject.activeSelf)
            {
                Log("ChangeState: Initializing");
                // Entering Initializing defers the real state until the game is loaded; an
                // inactive object cannot run the coroutine, so it is skipped.
                fsm.ChangeState(State.Initializing, false);
			}
		}

		public virtual IEnumerator Initializing_Enter()
		{
			// Waits one frame at a time until the level load completes, so the pending state's
			// enter code sees a loaded game.
			while (! Game.isLoaded)
            {
				yield return null;
            }

			if (fsm.State != pendingState)
            {
				Log("ChangeState: (pendingState) " + pendingState);
				fsm.ChangeState(pendingState, false);
			}
		}

		public void Log(string message)
		{
			if (Debug.isDebugBuild)
			{
				debug.Add(string.Format("[{0}]  {1}", Time.realtimeSinceStartup, message));
			}
		}

		protected object GetContext(string key)
		{
			if (context.ContainsKey(key)) { 
				return context[key];
			}

			return null;
		}

		// Sets an Item's parent to the Agent Storage position (to appear as it's being carried)
		public virtual void GrabObject(Prefab obj, bool mutable = true)
		{
			Log("grabbing " + obj.name + "...");

			// Grabbing an item already carried does nothing, so storage Grab and the depth sorter
			// run once per item.
			if (! carriedItems.Contains(obj))
            {
				carriedItems.Add(obj);

				IStorageMember storable = obj.GetComponent<IStorageMember>();
				if (storable != null)
				{
					storable.Grab();
				}

				// With mutable true the item keeps its local offset and takes the agent's scale;
				// false keeps its world transform before the position reset.
				obj.transform.SetParent(this.transform, !mutable);
				obj.transform.localPosition = new Vector3(0, 0, 0);

				obj.gameObject.transform.eulerAngles = new Vector3(0, 0, 0);

				// DepthSorter
				if (depth_sorter != null)
				{
					depth_sorter.Add(obj.GetComponent<Renderer>());

					var childRenderers = obj.GetComponentsInChildren<Renderer>();
					foreach (var r in childRenderers)
					{
						depth_sorter.Add(r);
					}
				}
			}
		}

		// Returns the current agent's position in a Floor Cell
		public Vector2 GamePosition()
		{
			return Game.current.WorldToGameCoords(this.transform.position);
		}

		public void DropObject(Prefab obj, bool returnToGrid = true)
		{
			Log("dropping " + obj.name + "...");
			if (! carriedItems.Contains(obj))
            {
				// Only logged; the rest of the drop still runs so the item leaves the agent either
				// way.
				Debug.LogError(this.GetType() + " dropping " + obj.name + " but NOT present in carriedItems. Double check which agent you're calling this on.  (i.e. child?) ");
            }

			carriedItems.Remove(obj);

			// With returnToGrid false the item is unparented without the storage member's Drop
			// call.
			if (returnToGrid)
            {
				IStorageMember storable = obj.GetComponent<IStorageMember>();
				if (storable != null)
				{
					storable.Drop();
				}
			}

			// Take off of agent's body
			obj.transform.parent = Game.current.Map().transform;

			// DepthSorter
			if (depth_sorter != null)
			{
				depth_sorter.Remove(obj.GetComponent<Renderer>());

				var childRenderers = obj.GetComponentsInChildren<Renderer>();
				foreach (var r in childRenderers)
				{
					depth_sorter.Remove(r);
				}
			}
		}

		// Drops an object on the ground according to Zones that are available
		public IEnumerator DropNearby(IStorageMember thing, Zone zone = null, float maxDistance = float.PositiveInfinity)
        {
			Vector2 targetPosition;
			int tries = 0;
			// Finding no empty cell is retried twice, with 5 game minutes between tries, before
			// giving up; a cell filled before arrival only restarts the search without counting as
			// a try.
			int maxtries = 3;

			while (true)
			{
				tries++;
				if (! Util.FindNearestEmptyCell(Game.current.WorldToGameCoords(transform.position), out targetPosition, zone, maxDistance))
				{
					if(tries == maxtries) { 
						Debug.LogError("未找到放置位置" + thing.ToString() + "... Leaving off-grid :("); yield break;
					}

					yield return Util.WaitForGameMinutes(5f);
					continue;
				}

				// 2. Move to drop point
				mm.MoveToGrid(targetPosition);

				while (! mm.isOnLocation)
				{
					yield return null;
				}

				// The cell may have filled while walking; if so the loop searches again from the
				// new position.
				if (Cell.At(targetPosition).availableCapacity > 0)
				{
					thing.gameObject.transform.position = targetPosition;
					break;
				}

				yield return null;
			}

			// 3. Drop baggage
			this.DropObject(thing.gameObject.GetComponent<Prefab>());

			yield break;
        }
		
		protected void ClearCarriedItems()
        {
			// Walks backwards because DropObject removes each item from carriedItems during the
			// loop.
			for (int i = carriedItems.Count - 1; i >= 0; i--)
			{
				var carry = carriedItems[i];
				if (carry != null)
				{
					DropObject(carry);
					ObjectPool.current.Dispose(carry.gameObject);
				}
			}

			// Clears any null entries that the loop skipped.
			carriedItems.Clear();
		}

		// Standard end-of-life Cleanup to return Agents from and Airport, Plane, and Tug
		public virtual IEnumerator LeaveAirport_Enter()
		{
			// This prevents us from continuing along the path created earlier for landing. 
			mm.StopImmediate();

			// MoveToGrid returns false when no path exists; the agent retries every 5 game minutes
			// with a bubble asking for a door to be opened.
			while (! mm.MoveToGrid(Spawner.instance.DespawnPoint))
			{
				// Alert the User we are stuck and then wait 5 minutes before MoveToGrid()
				ShowThoughtBubble("卡住了！\n请开门");
				yield return Util.WaitForGameMinutes(5f);
			}

			while (!mm.isOnLocation)
			{
				yield return null;
			}

			// Go to despawn point then despawn
			ObjectPool.current.Dispose(this.gameObject);
		}

		public void PauseFSM()
        {
			fsm.ChangeState(State.None, StateTransition.Overwrite, true);
        }

		public virtual void InspectActivate(GameObject tab)
		{
			if (canBeFired && !isFired)
			{
				tab.GetComponent<UITab>().AddButton("Fire ($" + FirePrice.ToString("0") + ")", FireWorker, null, true);
			}

			UISelectableObject insp = Game.current.ui.GetComponent<UISelectableObject>();
			tab.GetComponent<UITab>().AddButton("跟随", insp.ToggleFollowMode, null, false);
		}
		public virtual void InspectDeactivate()
		{
			UISelectableObject insp = Game.current.ui.GetComponent<UISelectableObject>();
			insp.EndFollowMode();
		}

		protected virtual void FireWorker()
        {
			if (! isFired)
            {
				// The fire price is passed to ChangeBalance only on the first firing; repeated
				// calls just keep isFired true.
				_game._money.ChangeBalance(FirePrice, "解雇" + gameObject.name);
			}

			isFired = true;
		}

		public virtual IEnumerator Unable_Enter()
        {
			// A random wait of 3 to 15 game minutes spreads out agents that fail at the same time
			// before they retry their needs.
			yield return Util.WaitForGameMinutes(UnityEngine.Random.Range(3f, 15f));
			ChangeState(State.CheckNeeds);
        }

		public bool InSecureArea()
        {
			// Positions outside the map count as not secure rather than being passed to the map
			// lookup.
			if (! mm.Position().IsValidMapPosition()) {
				return false;
			}

			return Game.current.Map().IsSecure(mm.Position());
		}

        public void ChangeState(State newState)
        {
            fsm.ChangeState(newState, false);
        }

		public virtual string Inspect(GameObject tab)
        {
			return "状态：" + fsm.State.ToString()
				+ "\n运输:" + carriedItems.Count
				+ "\n已解雇:" + isFired
				+ "\nvisible? " + isVisible;
        }

		public void LookAt(Vector2 position)
        {
			OnMovement(position - (Vector2)transform.position);
        }

        #region Depth Sorting & Face Direction
        // Visibility is related to Renderer visibility
        private bool isVisible = true;
        private void OnBecameInvisible()
        {
            isVisible = false;
        }
        private void OnBecameVisible()
        {
            isVisible = true;
            if (appearance != null)
            {
                appearance.SetFacing(facing);
            }
        }

        protected AgentAppearance.Facing facing;
        AgentAppearance.Facing old_facing;
        public AgentAppearance appearance;
        public DepthSortByY depth_sorter;

        public virtual void OnMovement(Vector2 directionVector)
        {
            old_facing = facing;
            if (appearance != null)
            {
                facing = NewFacing(directionVector);
                // Facing.None comes from a zero direction and keeps the previous sprite; when
                // invisible, the new facing is applied in OnBecameVisible.
                if (old_facing != facing && facing != AgentAppearance.Facing.None)
                {
                    if (isVisible)
                    {
                        appearance.SetFacing(facing);
                    }
                }
            }

        }
        public static AgentAppearance.Facing NewFacing(Vector2 directionVector)
        {
            // If we're moving more in one direction over the other, clear out the opposite.
            if (Mathf.Abs(directionVector.y) > Mathf.Abs(directionVector.x))
            {
                directionVector.x = 0;
            }
            else
            {
                directionVector.y = 0;
            }

            // Check if we want a new facing direction
            if (directionVector.x > 0)
            {
                return AgentAppearance.Facing.Right;
            }
            else if (directionVector.x < 0)
            {
                return AgentAppearance.Facing.Left;
            }
            else if (directionVector.y > 0)
            {
                return AgentAppearance.Facing.Back;
            }
            else if (directionVector.y < 0)
            {
                return AgentAppearance.Facing.Front;
            }

            return AgentAppearance.Facing.None;
        }
        #endregion

        public void ShowThoughtBubble(string emotion = "exclamation")
        {
			// 显示代理人不可能完成的任务, 例如请求空压缩机垃圾箱, 在空请求队列上，并且可能不可用
			if (thoughtBubble == null || !thoughtBubble.enabled || thoughtBubble.transform.parent != transform)
            {
				thoughtBubble = ObjectPool.current.Fetch<ThoughtBubble>("UI/Prefabs/ThoughtBubble");
				
				thoughtBubble.transform.SetParent(transform);

                thoughtBubble.transform.localPosition = new Vector2(-1.1f, .8f);
			}

			thoughtBubble.ShowEmotion(emotion);
		}

		#region IJsonSaveable
		protected class BaseAgentData 
		{ 
            public State state;
            public List<Prefab> carriedItems;
			public bool isFired; 
		}

        GameObject IJsonSaveable.gameObject => this.gameObject;
		#endregion

		#region Circle DEBUG
		public Color circleColor = Color.white;
		public float circleRadius = 0.5f;
		VectorLine circle_vl;

		// Needs to be done in Tick() to ensure safety when removing and adding this circled object back to a list.
		public void DisplayCircle()
		{
			if (IsCircled && circle_vl == null)
			{
				var points = new List<Vector3>(300);

				circle_vl = new VectorLine("代理人圆圈", points, 2f);
				
				circle_vl.MakeCircle(this.gameObject.transform.position + new Vector3(0,0.5f), 0.75f, 75);
				circle_vl.active = true;
				circle_vl.color = Color.white;
				circle_vl.Draw3DAuto();

				circle_vl.rectTransform.gameObject.GetComponent<MeshRenderer>().sortingLayerName = "UI";
				// UI sorting layer and order 32000 keep the circle drawn above the world sprites.
				circle_vl.rectTransform.gameObject.GetComponent<MeshRenderer>().sortingOrder = 32000;
			}

			// Base Agent circle
			if (IsCircled)
			{
				circle_vl.MakeCircle(this.gameObject.transform.position, circleRadius, 75);
				circle_vl.active = true;
				circle_vl.color = circleColor;
				circle_vl.Draw3DAuto();
			}
			else if (circle_vl != null)
			{
				if (circle_vl.active)
				{
					// The line is only hidden here; it is destroyed in OnPool.
					circle_vl.active = false;
				}
			}
		}
		#endregion
	}
}
