/*
 * Implements a supply truck vehicle and the supply piles it carries. When the truck is fetched
 * from the pool it gets its piles. Its state machine then runs Spawned (pick a deliveries zone and
 * drive to it), Idle (wait one game minute), Dropoff (queue one unload task per pile),
 * MoveBoxToZone (spawn a laborer and wait for the tasks to clear) and finally Leaving, which puts
 * any undelivered piles back at the front of the pending-delivery queue. A pile follows its own
 * lifecycle: a project reserves it, job positions are assigned, it is delivered, moved by a
 * MovePileTask, and one build task is spawned per position. It is released from the project after
 * its last task and returned to the pool if it is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using uObject = UnityEngine.Object;
using System.Collections;
using Newtonsoft.Json;

namespace Agent
{
    public class SupplyTruck : Vehicle
    {
        /// <summary>
        /// Piles carried by this truck. SupplyController fills this with a copy of its pending
        /// queue when it fetches the truck, and Leaving_Enter hands back whatever is left.
        /// </summary>
        public List<SupplyPile> piles;
        /// <summary>
        /// Laborer fetched in MoveBoxToZone_Enter and returned to the pool in Leaving_Enter; it
        /// stays null until then.
        /// </summary>
        public BaseAgent agent;
        public SupplyPile pile;
        /// <summary>
        /// Set by Spawned_Enter. It stays null when no deliveries zone had a free spot, which sends
        /// the truck straight to Leaving.
        /// </summary>
        public DeliveriesZone targetZone;
        /// <summary>
        /// Unload tasks queued in Dropoff_Enter. MoveBoxToZone_Enter does not move on until this
        /// list is empty.
        /// </summary>
        public List<ConstructionTask> movePileTasks = new List<ConstructionTask>();
        /// <summary>
        /// Within this class it is only written to and read back from save data.
        /// </summary>
        private bool inbound = true;

        /// <summary>
        /// Save-data shape that extends the vehicle data with the truck's cargo, target zone,
        /// laborer and queued unload tasks.
        /// </summary>
        protected class SupplyTruckAgentData : VehicleAgentData
        {
            public List<SupplyPile> piles;
            public SupplyPile pile;
            public bool inbound;
            public BaseAgent agent;
            public DeliveriesZone targetZone;
            public List<ConstructionTask> movePileTasks;
        }

        protected override void Awake()
        {
            base.Awake();

            // Starting in Spawned makes every new truck run zone selection first.
            initialState = State.Spawned;
            vm.speed = 2;
        }

        public override void OnPool()
        {
            base.OnPool();

            // Clears the lists in place, so a truck reused from the pool starts with no cargo or
            // tasks.
            piles.Clear();
            movePileTasks.Clear();

            agent = null;
            pile = null;
            targetZone = null;
        }

        /// <summary>
        /// Fills the object passed in, or a new one, lets the base class add its fields, and then
        /// stores the truck's own fields. The lists are stored by reference, not copied.
        /// </summary>
        public override object GetData(object obj = null)
        {
            SupplyTruckAgentData data;
            if (obj == null)
            {
                data = new SupplyTruckAgentData();
            }
            else
            {
                data = obj as SupplyTruckAgentData;
            }
            data = base.GetData(data) as SupplyTruckAgentData;

            data.piles = piles;
            data.pile = pile;
            data.inbound = inbound;
            data.agent = agent;
            data.targetZone = targetZone;
            data.movePileTasks = movePileTasks;

            return data;
        }

        public override void ReturnData(object obj)
        {
            base.ReturnData(obj);

            SupplyTruckAgentData data = obj as SupplyTruckAgentData;
            // Distinct keeps one reference per pile, so a pile listed twice is not unloaded twice.
            piles = data.piles.Distinct().ToList();
            pile = data.pile;
            inbound = data.inbound;
            agent = data.agent;
            targetZone = data.targetZone;
            // A save without unload tasks keeps the current list, so movePileTasks never becomes
            // null.
            if (data.movePileTasks != null)
            {
                movePileTasks = data.movePileTasks;
            }

            // List.Remove drops only the first null. Distinct has already collapsed the nulls to
            // at most one, so this removes all of them.
            piles.Remove(null);
        }


        public override string Inspect(GameObject tab)
        {
            // Debug text shows the pile count, the task count, whether the target zone is null,
            // and the zone's first coordinate.
            return $"堆叠：{piles.Count}" +
                $"\nmovePileTasks: {movePileTasks.Count}" +
                $"\nTargetZone: {targetZone == null}" +
                $"\nCoord?{ (targetZone != null ? targetZone.coordinates[0].ToString() : "null") }" +
                $"\n{base.Inspect(tab)}";
        }

        public override void InspectActivate(GameObject tab)
        {
            base.InspectActivate(tab);
        }

        protected override IEnumerator Spawned_Enter()
        {
            // Zone choice: the first zone with room for every pile wins at once; otherwise the
            // zone with the most free spots is kept. Example with 5 piles: zones with 2, 4 and 6
            // free spots give 2, then 4, then 6 and stop; zones with 2 and 3 end on 3.
            int n_boxes_total = piles.Count;
			foreach (DeliveriesZone deliveriesZone in Zone.FindAll<DeliveriesZone>())
			{
				if (deliveriesZone.nAvailable >= n_boxes_total)
				{
					targetZone = deliveriesZone;
					break;
				}
				else if (deliveriesZone.nAvailable > 0)
				{
					if (targetZone == null || deliveriesZone.nAvailable > targetZone.nAvailable)
					{
                        targetZone = deliveriesZone;
					}
				}
			}

			if (targetZone != null)
			{
				// If no route can be set up, the truck leaves at once, still loaded.
				if (!vm.DriveTo(targetZone))
				{
					fsm.ChangeState(State.Leaving);
					yield break;
				}

				// Polls once per frame until the vehicle reports arrival.
				while (!vm.isOnLocation)
				{
					yield return null;
				}

				fsm.ChangeState(State.Idle);
			}
			else
			{
				fsm.ChangeState(State.Leaving);
			}
		}

		protected override IEnumerator Idle_Enter()
		{
			// Without a zone or cargo the truck leaves. Dropoff returns here when it has no piles,
			// and this check then ends that loop.
			if (targetZone != null && piles.Count > 0)
			{
				yield return Util.WaitForGameMinutes(1f);
				fsm.ChangeState(State.Dropoff);
				yield break;
			}
			fsm.ChangeState(State.Leaving);
        }

		private IEnumerator ReturnToHome_Enter()
		{
			fsm.ChangeState(State.Leaving);
			yield break;
		}

		protected override IEnumerator Dropoff_Enter()
		{
			if (piles.Count > 0)
			{
                // One unload task is queued per pile. Each task is built from the truck, not from
                // the pile, and is tracked in movePileTasks.
                foreach (SupplyPile makePile in piles)
				{
					UnloadSupplyTruck unloadSupplyTruck = new UnloadSupplyTruck(this);
					movePileTasks.Add(unloadSupplyTruck);
					Game.current.tasks.Enqueue(Task.QueueType.Workman, unloadSupplyTruck, TaskManager.DEFAULT_PRIORITY);
				}
				fsm.ChangeState(State.MoveBoxToZone);
				yield break;
			}
			fsm.ChangeState(State.Idle);
				yield break;
		}

		protected IEnumerator MoveBoxToZone_Enter()
		{
			if (agent == null)
			{
				// Fetches a laborer at the truck's position that starts Idle and is linked back to
				// this truck. The following yield gives it one frame before the wait begins.
				agent = ObjectPool.current.Fetch<BaseAgent>("Staff/Laborer", true, (Action<BaseAgent>)delegate (BaseAgent staff)
				{
					staff.initialState = State.Idle;
					staff.mm.hackNoForces = true;
					staff.transform.position = transform.position;
					(staff as Laborer).truck = this;
				});
				yield return null;
			}

			// Waits frame by frame until movePileTasks is emptied; nothing in this method removes
			// entries from it.
			while (movePileTasks.Count > 0)
			{
				yield return null;
			}

			fsm.ChangeState(State.Leaving);
		}

		protected override IEnumerator Leaving_Enter()
		{
			// The laborer goes back to the pool before the truck leaves.
			if (agent != null)
			{
				ObjectPool.current.Dispose(agent.gameObject);
				agent = null;
			}

			if (piles.Count > 0)
			{
				Debug.Log("补给车拥有" + piles.Count + "剩余的盒子，放回队列用于未来使用。");
				// Inserting at index 0 in reverse order puts the leftovers at the front of the
				// queue in their original order. Example: [A,B] inserts B, then A, giving [A,B,
				// …existing].
				for (int i = piles.Count - 1; i >= 0; i--)
				{
					Game.current.supplies.pendingDelivery.Insert(0, piles[i]);
				}
				piles.Clear();
			}

			// The base leaving behavior runs only after the cargo has been handed back.
			yield return base.Leaving_Enter();
		}

	}

}

    /// <summary>
    /// Component for a stack of one construction material, or for a single placeable item when
    /// material is null.
    /// </summary>
    public class SupplyPile : MonoBehaviour, IJsonSaveable, IStorageMember, ICustomHover
    {

		/// <summary>
		/// Save-data shape. Project, material and tasks are stored here because the component's own
		/// fields are marked NonSerialized.
		/// </summary>
		private class SupplyPileData
		{
			public bool isParked;

			public ConstructionProject project;

			public ConstructionMaterial material;

			public string name;

			public int quantity;

			public List<Vector2> remainingJobPositions;

			public List<Task> tasks;
		}

		public SpriteRenderer renderer;

		public Prefab prefab;

		[NonSerialized]
		public ConstructionProject project;

		[NonSerialized]
		public ConstructionMaterial material;

		/// <summary>
		/// Reads the material's name when there is a material, otherwise the stored name. The
		/// setter writes only the stored name, so it has no visible effect on piles that have a
		/// material.
		/// </summary>
		public string name
		{
			get
			{
				return (!(material == null)) ? material.name : _name;
			}
			set
			{
				_name = value;
			}
		}

		public int quantity;

		public bool isParked { get; set; } = false;

		public List<Vector2> remainingJobPositions = new List<Vector2>();

		public List<Task> tasks = new List<Task>();

		private bool _isParked;

		private string _name;

		private GameObject NukeBtn;

		/// <summary>
		/// Purchase cost: unit cost times quantity. This requires a material.
		/// </summary>
		public double price
		{
			get
			{
				return material.cost * (double)quantity;
			}
		}

		/// <summary>
		/// Half of the refund amount per unit, times quantity.
		/// </summary>
		public double value
		{
			get
			{
				return material.refund_amt * (double)quantity * 0.5;
			}
		}

		/// <summary>
		/// A pile can be allocated, sold or dumped only when it is active, parked, unreserved, free
		/// of tasks and not empty.
		/// </summary>
		public bool isAvailable
		{
			get
			{
				return base.gameObject.activeInHierarchy && isParked && project == null && tasks.Count == 0 && quantity > 0;
			}
		}

		/// <summary>
		/// Quantity minus pending tasks, floored at zero. Example: quantity 3 with 5 tasks gives 0,
		/// not -2.
		/// </summary>
		public int availableQuantity
		{
			get
			{
				return Mathf.Max(0, quantity - tasks.Count);
			}
		}

		public string Test = string.Empty;

		/// <summary>
		/// OnSpawn adds the object to the game's object list and OnPool removes it.
		/// </summary>
		public void OnSpawn()
		{
			Game.current.objects.Add(base.gameObject);
		}

		public void OnPool()
		{
			// Clears the reservation and job state so a pooled pile comes back unreserved.
			project = null;
			tasks.Clear();
			remainingJobPositions.Clear();
			this.Grab();
			Game.current.objects.Remove(base.gameObject);
		}

		/// <summary>
		/// The lists are saved by reference, not copied.
		/// </summary>
		public object GetData(object obj = null)
		{
			return new SupplyPileData
			{
				isParked = isParked,
				project = project,
				material = material,
				name = name,
				quantity = quantity,
				remainingJobPositions = remainingJobPositions,
				tasks = tasks
			};
		}

		public void ReturnData(object obj)
		{
			SupplyPileData supplyPileData = obj as SupplyPileData;
			isParked = supplyPileData.isParked;
			project = supplyPileData.project;
			material = supplyPileData.material;
			name = supplyPileData.name;
			quantity = supplyPileData.quantity;
			remainingJobPositions = supplyPileData.remainingJobPositions;
			tasks = supplyPileData.tasks;

			// A pile restored as parked has its flag cleared and is then passed through Drop.
			if (isParked)
			{
				isParked = false;
				this.Drop();
			}

			// Empty piles are hidden, the same as Decrement does when a pile reaches zero.
			if (quantity == 0)
			{
				base.gameObject.SetActive(false);
			}


			Test = name;
		}

		private void Awake()
		{
			renderer = GetComponentInChildren<SpriteRenderer>();
			prefab = GetComponent<Prefab>();
		}

		/// <summary>
		/// Logs when the pile is already reserved but still overwrites the reservation. It also
		/// drops any earlier tasks and positions.
		/// </summary>
		public void Reserve(ConstructionProject project)
		{
			if (this.project != null)
			{
				Debug.LogError("Pile.project is getting reassigned, but isn't null!  project=" + project + " Tasks.count=" + tasks.Count);
			}
			this.project = project;
			tasks.Clear();
			remainingJobPositions.Clear();
		}

		/// <summary>
		/// Adds one build position; each assigned position stands for one unit of the pile.
		/// </summary>
		public void AssignToJobLocation(Vector2 position)
		{
			remainingJobPositions.Add(position);
		}

		/// <summary>
		/// At zero this only logs, so quantity never goes negative. Reaching zero hides the pile.
		/// </summary>
		public void Decrement()
		{
			if (quantity < 1)
			{
				Debug.Log("Tried removing 1 supply from pile with size=" + quantity);
				return;
			}

			quantity--;
			if (quantity == 0)
			{
				base.gameObject.SetActive(false);
			}
		}

		public void Increment()
		{
			// An empty pile is hidden, so it is reactivated before it gains a unit.
			if (quantity == 0)
			{
				base.gameObject.SetActive(true);
			}
			quantity++;
		}

		/// <summary>
		/// For a live project, one MovePileTask is queued toward a randomly chosen assigned
		/// position. Otherwise the reservation is simply dropped.
		/// </summary>
		public void OnDelivered()
		{
			if (project != null && !project.isCanceled)
			{
				Task task = new MovePileTask(this, this.remainingJobPositions[UnityEngine.Random.Range(0, this.remainingJobPositions.Count)]);

				this.tasks.Add(task);
				Game.current.tasks.Enqueue(Task.QueueType.Workman, task, TaskManager.DEFAULT_PRIORITY);
			}
			else
			{
				this.project = null;
			}
		}

		/// <summary>
		/// Finishing a MovePileTask queues one build task per assigned position. BuildCellTask is
		/// used when the project has neither a placeable object nor a road node; otherwise
		/// BuildPlaceableTask is used.
		/// </summary>
		public void OnTaskCompleted(Task task)
		{
			tasks.Remove(task);

			if (task is MovePileTask && !project.isCanceled)
			{
				foreach (Vector2 pos in remainingJobPositions)
				{
					Task newtask;
					if (project.placeableObject == null && project.roadNode == null)
					{
						newtask = new BuildCellTask(this, pos);
					}
					else
					{
						newtask = new BuildPlaceableTask(this, pos);
					}

					tasks.Add(newtask);
					Game.current.tasks.Enqueue(Task.QueueType.Workman, newtask, TaskManager.DEFAULT_PRIORITY);
				}
			}

			// The project is finished when this is its only remaining pile and the pile has no
			// tasks left.
			if (project.SupplyPiles.Count == 1 && tasks.Count == 0)
			{
				project.OnFinished();
			}

			CheckIfLastTask();
		}

		/// <summary>
		/// Walks backwards because entries are removed during the loop. Only unstarted tasks are
		/// removed from the pile and from the game queue; started tasks are left to report
		/// completion.
		/// </summary>
		public void OnProjectCanceled()
		{
			for (int i = tasks.Count - 1; i >= 0; i--)
			{
				Task task = tasks[i];
				if (task != null && !task.isStarted)
				{
					tasks.Remove(task);
					Game.current.tasks.Remove(task);
				}
			}
			CheckIfLastTask();
		}

		/// <summary>
		/// Once no tasks remain, the pile detaches from its project and clears its positions. An
		/// empty pile also goes back to the pool.
		/// </summary>
		private void CheckIfLastTask()
		{
			if (tasks.Count == 0 && project != null)
			{
				project.SupplyPiles.Remove(this);
				project = null;
				remainingJobPositions.Clear();
				if (quantity == 0)
				{
					ObjectPool.current.Dispose(base.gameObject);
				}
			}
		}

		public override string ToString()
		{
			return quantity + "x " + name;
		}

		GameObject IJsonSaveable.gameObject
		{
			get
			{
				return gameObject;
			}
		}

		GameObject IStorageMember.gameObject
		{
			get
			{
				return base.gameObject;
			}
		}

		public string Inspect(GameObject tab)
		{
			// Removes the sell/dump button once the pile stops being available.
			if (!isAvailable && NukeBtn != null)
			{
				Destroy(NukeBtn);
			}
			string text = "isAvailable:" + isAvailable + "\nProject: " + project + "\nTasks: " + tasks.Count + "\n";
			for (int i = 0; i < remainingJobPositions.Count; i++)
			{
				text = text + i + ": " + remainingJobPositions[i] + "\n";
			}
			return text;
		}

		/// <summary>
		/// Only available piles get a button. A material pile sells for its refund times quantity,
		/// a placeable item sells for half its create price, and anything else can only be dumped.
		/// </summary>
		public void InspectActivate(GameObject tab)
		{
			if (isAvailable)
			{
				if (material == null)
				{
					if (GetPlaceableResource() != null)
					{
						NukeBtn = tab.GetComponent<UITab>().AddButton("Sell " + (GetPlaceableResource().CreatePrice / 2.0).ToString("C0"), Btn_Sell);
					}
					else
					{
						NukeBtn = tab.GetComponent<UITab>().AddButton("Dump", Btn_Dump);
					}
				}
				else
				{
					NukeBtn = tab.GetComponent<UITab>().AddButton("Sell " + (material.refund_amt * quantity).ToString("C"), Btn_Sell);
				}
			}
		}

		private PlaceableObject GetPlaceableResource()
		{
			// The placeable prefab is looked up by the pile's name under "Placeable/".
			GameObject resourcePrefab = Resources.Load<GameObject>("Placeable/" + name);
			if (resourcePrefab != null)
			{
				return resourcePrefab.GetComponent<PlaceableObject>();
			}
			return null;
		}

		private void Btn_Sell()
		{
			// Availability is checked again because the button can outlive the state it was
			// created for.
			if (!isAvailable)
			{
				return;
			}
			if (material != null)
			{
				// The amount is passed negated, the opposite sign from the positive amounts
				// SupplyController passes when buying.
				Game.current._money.ChangeBalance(-1.0 * material.refund_amt * (double)quantity, "已出售" + material.name);
			}
			else if (GetPlaceableResource() != null)
			{
				Game.current._money.ChangeBalance(-1.0 * GetPlaceableResource().CreatePrice / 2.0, "已出售" + GetPlaceableResource().name);
			}
			Btn_Dump();
		}

		/// <summary>
		/// Returns the pile to the pool only while it is available.
		/// </summary>
		private void Btn_Dump()
		{
			if (isAvailable)
			{
				ObjectPool.current.Dispose(base.gameObject);
			}
		}

		public string Hover_Heading()
		{
			return name;
		}

		public string Hover_SubHeading()
		{
			return string.Empty;
		}

		public string Hover_OtherText()
		{
			return ToString();
		}
    }
