/*
 * Tracks one build or dismantle job and its side effects on the map. Each constructor either fills
 * Materials with positions per material or queues DismantleTasks at once. Initialize then reserves
 * supply piles for Materials, sums the build Duration, queues dismantle projects for finished
 * foliage on its cells, and locks those cells and spawns indicators. Workers report progress
 * through ConstructionElapsed, which feeds percentComplete and the indicators. Cancel and
 * OnFinished remove the project from the game's list, unlock its cells, dispose its indicators and
 * refresh pathing. After loading, only Reinitialize runs again, through a post-configure hook.
 */
using UnityEngine;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

[JsonObject(IsReference = true)]
public class ConstructionProject
{
	public RoadNode roadNode;
	public PlaceableObject placeableObject;
	/// <summary>
	/// Serialized progress: Duration is the total build time in game seconds, and Elapsed is the
	/// time worked so far.
	/// </summary>
	[JsonProperty] private float Duration, Elapsed;
	public bool isCanceled, isFinished, isUnderground;
	/// <summary>
	/// Set by the dismantle constructor, whose project never locks cells, so it unlocks none either:
	/// the cells may belong to the project that queued it.
	/// </summary>
	public bool isDismantle;
	/// <summary>
	/// Holds indicators per cell for terrain projects, or keyed by a rect's min corner for object
	/// dismantles. A null value marks a cell whose indicator must not be spawned.
	/// </summary>
	[JsonIgnore] public Dictionary<Vector2, ConstructionIndicator> TerrainIndicators;
	[JsonIgnore] public ConstructionIndicator indicator;
	[JsonIgnore] GameObject percentIndicator;
	[JsonIgnore] TextMesh percentIndicatorText;
	[JsonIgnore] public FlowFieldSet ff;
	[JsonIgnore] public bool isFoundation = false;
	
	public List<SupplyPile> SupplyPiles = new List<SupplyPile>();
	public List<ConstructionTask> tasks = new List<ConstructionTask>();
	/// <summary>
	/// Maps each material to the positions it must be built at. It is not saved, so a loaded
	/// project works only from its supply piles and tasks.
	/// </summary>
	[JsonIgnore] public Dictionary<ConstructionMaterial, List<Vector2>> Materials = new Dictionary<ConstructionMaterial, List<Vector2>>();
	
	[JsonConstructor] private ConstructionProject() { }
	
	public ConstructionProject(TerrainTools.TerrainTool tool)
	{
		Materials = tool.RequestedBuild;
		if (tool is TerrainTools.Foundation)
			isFoundation = true;

		// attach dismantle tasks
		if ((tool is TerrainTools.Clear || tool is TerrainTools.Demolish))
 		{
			// Clear and Demolish record their positions directly in _AllPositions, so AllPositions
			// does not derive them later.
			if (tool is TerrainTools.Clear)
				foreach(PlaceableObject po in (tool as TerrainTools.Clear).objects)
			{
				Task t = new DismantleTask(this, po);
				tasks.Add(t as ConstructionTask);
				Game.current.tasks.Enqueue(Task.QueueType.Workman, t, TaskManager.DEFAULT_PRIORITY);
				_AllPositions.AddRange(po.footprintV2);
			}
			
			if (tool is TerrainTools.Demolish)
				foreach(RoadNode rn in (tool as TerrainTools.Demolish).roadNodes)
			{
				Task t = new DismantleTask(this, rn);
				tasks.Add(t as ConstructionTask);
				Game.current.tasks.Enqueue(Task.QueueType.Workman, t, TaskManager.DEFAULT_PRIORITY);
				_AllPositions.AddRange(rn.CoveredGameTiles());
			}
				
			// Each selected tile also gets its own cell dismantle task, named after the tool.
			foreach(GameTile gt in tool.selection)	
			{
				Task t = new DismantleTask(this, gt.position(), tool.name);
				tasks.Add(t as ConstructionTask);
				Game.current.tasks.Enqueue(Task.QueueType.Workman, t, TaskManager.DEFAULT_PRIORITY);
				_AllPositions.Add(gt.position());
			}
		}
		
		
		Initialize();
	}
		
	public ConstructionProject(List<Vector2> positions, bool building=true)
	{
		// Underground projects either lay Conveyor over all the positions or queue one dismantle
		// task per position.
		isUnderground = true;
		
		if (building)
			Materials.Add(ConstructionMaterial.Find("Conveyor"), positions);

		else
		foreach(Vector2 pos in positions)
		{
			Task t = new DismantleTask(this, pos, "拆除地铁");
			tasks.Add(t as ConstructionTask);
			Game.current.tasks.Enqueue(Task.QueueType.Workman, t, TaskManager.DEFAULT_PRIORITY);
			_AllPositions.Add(pos);
		}
		
		Initialize();
	}
	
	/// <summary>
	/// Elapsed 30 of Duration 120 gives 0.25, clamped to the range 0 to 1.
	/// </summary>
	[JsonIgnore]
	public float percentComplete { get { return Mathf.Clamp01(Elapsed/Duration); } }
	
	[JsonIgnore]
	public bool isTerrain { get { return roadNode == null && placeableObject == null; } }
	
	[JsonIgnore]
	public string name {
		get {
			// The object name wins, then the road prefix, then the underground name, then a
			// generic label.
			if (placeableObject != null) return placeableObject.name;
			if (roadNode != null) return RoadNode.prefixToName(roadNode.prefix);
			if (isUnderground) return "Conveyor";
			return "工程物资";
		}
	}
	
	#region Construction Object
	
	[JsonIgnore] private List<Vector2> _AllPositions = new List<Vector2>();
	/// <summary>
	/// Filled once, while still empty: road tiles, else the object footprint, else the pile job
	/// positions or the cell dismantle positions. The cached list keeps positions that tasks later
	/// remove from the piles when reserved, so Unlock still covers them. If it comes out empty,
	/// every call computes it again.
	/// </summary>
	public List<Vector2> AllPositions()
	{
		// Compute AllPositions. This might vary for each ConstructionType, so be sure to add a condition to support the new ConstructionType before adding a new Type!
		
		if (_AllPositions.Count == 0)
			if (roadNode != null) 		_AllPositions.AddRange(roadNode.CoveredGameTiles());
			else if (placeableObject != null) _AllPositions.AddRange(placeableObject.footprintV2);
			else
			{
				if (SupplyPiles.Count > 0)
				{
					foreach(SupplyPile sp in SupplyPiles)
						foreach(Vector2 v in sp.remainingJobPositions)
							_AllPositions.Add(v);
				}
				else
				{
					foreach(ConstructionTask ct in tasks)
						if (ct is DismantleTask && (ct as DismantleTask).isCell)
							_AllPositions.Add((ct as DismantleTask).position);
				}
					
			}
		return _AllPositions;
	}
	
	
	[OnDeserialized]
	void OnDeserialized(System.Runtime.Serialization.StreamingContext context)
	{
		// Only Reinitialize reruns, after loading finishes, so supplies are not reallocated and
		// foliage is not queued again.
		GameSerializer.postConfigureHooks.Add(() =>
		{
			Reinitialize();
		});
	}
	
	#endregion
	
	// DISMANTLE PROJECTS
	public static ConstructionProject Dismantle(List<PlaceableObject> objects)
	{
		// The parameterless constructor leaves Materials empty, so Initialize reserves no supplies
		// and the positions come only from the footprints added here.
		ConstructionProject cp = new ConstructionProject();
		foreach(PlaceableObject po in objects) 
		{
			Task t = new DismantleTask(cp, po);
			cp.tasks.Add(t as ConstructionTask);
			Game.current.tasks.Enqueue(Task.QueueType.Workman, t, TaskManager.DEFAULT_PRIORITY);
			cp._AllPositions.AddRange(po.footprintV2);
		}
		cp.Initialize();
		return cp;
	}
	
	public ConstructionProject(PlaceableObject placeableObject, bool dismantle = false, double dismantle_priority = TaskManager.DEFAULT_PRIORITY)
	{
		this.placeableObject = placeableObject;
		
		// This path returns before Initialize, so it has no supplies, a zero Duration, no cell
		// locks and no indicators.
		if (dismantle)
		{
			isDismantle = true;
			tasks.Add(new DismantleTask(this, placeableObject));
			Game.current.tasks.Enqueue(Task.QueueType.Workman, tasks[0], dismantle_priority);
			return;
		}
		else
		{
			// add individual material requests as per piecewise-instructions from placeableObject
			placeableObject.SetConstructionState(PlaceableObject.ConstructionState.Planned);
			if (placeableObject.constructionType == PlaceableObject.ConstructionType.Piecewise)
			{
				// Footprint cells are consumed in order across sets, so quantities 2 and 3 take
				// cells 0 to 1 and 2 to 4. The total quantity must not exceed the footprint's cell
				// count.
				int i = 0;
				foreach (RequiredMaterialSet ms in placeableObject.RequiredConstructionMaterials)
				{
					for(int p = 0; p < ms.Quantity; p++)
					{
						AddMaterial(ms.Material, placeableObject.footprintV2[i]);
						i++;
					}
				}
			}
			else if (placeableObject.constructionType == PlaceableObject.ConstructionType.Small)
			{
				// Materials stays empty, so ReserveSupplies keeps this single pile instead of
				// replacing it.
				SupplyPiles.Add(Game.current.supplies.Allocate(this, placeableObject));
			}
		}
		

		
		Initialize();
	}
	
	
	public ConstructionProject(RoadNode rn)
	{
		roadNode = rn;
		ConstructionMaterial asphalt = ConstructionMaterial.Find("Asphalt");
		Materials.Add(asphalt, new List<Vector2>()); 
		List<Vector2> rnVect = rn.CoveredGameTiles();
		// Asphalt goes to at most 8 random covered tiles, so 12 tiles lose 4 random ones.
		while (rnVect.Count > 8)
			rnVect.RemoveAt(Random.Range(0, rnVect.Count));
		foreach(Vector2 v in rnVect)
			Materials[asphalt].Add(v);

		Initialize();
	}
	
	private void Initialize()
	{
		// Supplies come first because a terrain project's AllPositions is taken from its pile job
		// positions, which the foliage check and the locking then read.
		ReserveSupplies();
		ComputeDuration();
		
		RemoveFoilageFirst();
		
		Reinitialize();
	}
	
	private void Reinitialize()
	{
		// Canceled and dismantle projects neither lock cells nor show indicators.
		if (!isCanceled && !isDismantle)
		{
			SetupIndicatorUI();
			// Lock building cells
			Game.current.Map().Lock(AllPositions(), isUnderground);
			
			if (Game.current.Map().activeTool != null)
				foreach(Vector2 v in AllPositions())
					Game.current.Map().activeTool.CacheStaticValidatePosition(v);
		}
	}
	
	private void AddMaterial(ConstructionMaterial material, Vector2 position)
	{
		// Add the position to the current request
		if (!Materials.ContainsKey(material))
			Materials[material] = new List<Vector2>();
		Materials[material].Add(position);
	}
	
	/// <summary>
	/// Only projects with material requests allocate piles, and the allocation replaces the list.
	/// </summary>
	public void ReserveSupplies()
	{
		// reserve required materials
		if (Materials.Count > 0)
			SupplyPiles = Game.current.supplies.Allocate(this);
	}
	
	// Cancel/Cleanup
	public void Cancel()
	{
		isCanceled = true;
		
		// Conveyor cells still waiting for work are removed from the conveyor network.
		foreach(SupplyPile sp in SupplyPiles)
			if (sp.material != null && sp.material.isUtilities)
				Game.current.c2.RemoveVectors(sp.remainingJobPositions);
		
		// A copy is iterated, so the list may change during the callbacks.
		SupplyPiles.ToList().ForEach(e => e.OnProjectCanceled());
		
		if (!isDismantle)
			Game.current.Map().Unlock(AllPositions(), isUnderground);
		
		if (Game.current.Map().activeTool != null)
			foreach(Vector2 v in AllPositions())
				Game.current.Map().activeTool.CacheStaticValidatePosition(v);
		
		// A canceled dismantle keeps its object; OnFinished marks it finished again.
		if (placeableObject != null && !isDismantle)
		{
			GameObject.Destroy(placeableObject.gameObject);
			placeableObject = null;
		}
		
		if (roadNode != null)
		{
			roadNode.delete(false);
			roadNode = null;
		}
		
		// Queued tasks are withdrawn before OnFinished runs the shared cleanup.
		foreach(Task t in tasks)
			Game.current.tasks.Remove(t);
		
		OnFinished();
	}
	
	public void ConstructionElapsed(float deltaTime)
	{
		Elapsed += deltaTime;
		
		if (percentIndicator != null) percentIndicatorText.text = percentComplete.ToString("P");
		if (indicator != null) indicator.DoStatusAreaUpdate(percentComplete);
	}
	
	public void StartedOneShot()
	{
		if (indicator != null)
		{
			ObjectPool.current.Dispose(indicator.gameObject);
			indicator = null;
		}
	}
	
	public void OnFinished()
	{
		// Returns at once on repeat calls, so the cleanup runs only once.
		if (isFinished) return;
		isFinished = true;
		
		Game.current.ConstructionProjects.Remove(this);
		
		if (ff != null)
			Game.current.Map().pathfinderFlow.RemoveFlowfieldByID(ff.GetID());
		
		if (percentIndicator != null)
		{
			GameObject.Destroy(percentIndicator);
			percentIndicator = null;
		}
		
		if (indicator != null)
		{
			ObjectPool.current.Dispose(indicator.gameObject);
			indicator = null;
		}
		
		if (!isDismantle)
			Game.current.Map().Unlock(AllPositions(), isUnderground);
		
		if (placeableObject != null) 
		{
			placeableObject.SetConstructionState(PlaceableObject.ConstructionState.Finished);
			
			if (Game.current.Map().activeTool != null)
				foreach(Vector2 v in placeableObject.footprintV2)
					Game.current.Map().activeTool.CacheStaticValidatePosition(v);
			
			placeableObject = null;
		}
		
		// IndicatorUI cleanup
		if (TerrainIndicators != null)
		{
			foreach(KeyValuePair<Vector2, ConstructionIndicator> kvp in TerrainIndicators)
			if (kvp.Value != null)
			{
				ObjectPool.current.Dispose(kvp.Value.gameObject);
			}
			TerrainIndicators = null;
		}
		
		if (roadNode != null) // bugfix for road node leaving holes in road everywhere
		{
			roadNode.hidden = false;
			roadNode.enabled = true;
			
			if (Game.current.Map().activeTool != null)
				foreach(Vector2 v in roadNode.CoveredGameTiles())
					Game.current.Map().activeTool.CacheStaticValidatePosition(v);
		}
		
		// Path caches and wall shapes are rebuilt for every project, but sector tiles and zone
		// flowfields are rebuilt only for surface ones.
		Game.current.Map().pathfinder.ResetCache(false);
		WallPolygons.ResetAll();
		if (!isUnderground)
		{
			Game.current.Map().tileCache.Async(new SectorsRebuildRequest());
			foreach(Zone zone in Game.Instance().Map().zones)
				zone.GenerateFlowfield();
		}
	}
	
	public void HideTerrainIndicator(Vector2 position)
	{
		if (TerrainIndicators != null)
		{
			// If the indicator was already spawned, it is disposed. Otherwise a null entry stops a
			// delayed Cell_Indicator from spawning it later, and OnFinished skips null values.
			if (TerrainIndicators.ContainsKey(position))
			{
				ObjectPool.current.Dispose(TerrainIndicators[position].gameObject);
				TerrainIndicators.Remove(position);
			}
			else
			{
				TerrainIndicators[position] = null;
			}
		}
	}
	
		private void ComputeDuration()
	{
		Duration = 0;
		
		// Small objects use their own duration. Others sum cells times build time, so 5 cells at 4
		// and 2 cells at 10 give 40.
		if (placeableObject != null && placeableObject.constructionType == PlaceableObject.ConstructionType.Small)
			Duration = placeableObject.constructionDuration;
		else
			foreach(ConstructionMaterial cm in Materials.Keys)
				Duration += Materials[cm].Count*cm.ConstructionTime;
	}
	
	private void CreateFlowfield()
	{
		// ff must be set before this is called.
		ff.Regenerate(this);
	}
	
	private void RemoveFoilageFirst()
	{
		List<PlaceableObject> remPlacables = new List<PlaceableObject>();
			
		foreach(Vector2 v2 in AllPositions())
		{
			// placeableObjects is indexed by row y, then column x.
			if (Game.current.Map().placeableObjects[(int)v2.y][(int)v2.x] != null)
			{
				PlaceableObject po = Game.current.Map().placeableObjects[(int)v2.y][(int)v2.x];
				// Only finished foliage other than this project's object is collected, each once
				// even when it spans several cells.
				if (po != placeableObject && po.constructionState == PlaceableObject.ConstructionState.Finished && po.ContainsProperty(PlaceableObject.GroupType.Foilage) && !remPlacables.Contains(po) ) remPlacables.Add(po);
			}
		}
		
		if (remPlacables.Count > 0)
		{
			Debug.Log("Found " + remPlacables.Count + " foliage to nuke.."); 
			
			foreach(PlaceableObject po in remPlacables)
			{
				// Each is queued as its own dismantle project at priority 1005 and added to the
				// game's project list.
				Game.current.ConstructionProjects.Add(new ConstructionProject(po, true, 1005));
				Debug.Log("1 dismantle task requested.");
			}
		}
	}
	
	void SetupIndicatorUI(bool isDeserialized=false)
	{
		if (isTerrain)
		{
			// get all positions
			TerrainIndicators = new Dictionary<Vector2, ConstructionIndicator>();
			
			List<Vector2> cells = new List<Vector2>();
			foreach(SupplyPile sp in SupplyPiles)
				foreach(Vector2 jobpos in sp.remainingJobPositions)
					cells.Add(jobpos);
			
			float spawnDelay = 0;
			// Indicators are staggered by 0.0015 real seconds each, or all appear at once after
			// loading.
			float spawnFactor = isDeserialized?0:0.0015f;
			
			foreach(ConstructionTask dt in tasks)
			{
				if (dt is DismantleTask && (dt as DismantleTask).isCell)
				{
					cells.Add(dt.position);
				}
				else
				{
					// Non-cell dismantles get one rectangle indicator.
					Game.current.StartCoroutine(Rect_Indicator((dt as DismantleTask).rect, spawnDelay));
				spawnDelay += spawnFactor;
				}
			}
			
			// Sorts by y descending, then x ascending: (3,5) scores -4997 and (0,2) scores -2000,
			// so (3,5) comes first.
			cells = cells.OrderBy(e=>e.y * -1000 + e.x).ToList();
			foreach(Vector2 cell in cells)
			{
				Game.current.StartCoroutine(Cell_Indicator(cell, spawnDelay, isUnderground));
				spawnDelay += spawnFactor;
			}
			return;
		}

		// Objects pending deletion get no indicator.
		if (placeableObject != null && placeableObject.constructionState == PlaceableObject.ConstructionState.PendingDelete) return;
		
		Rect footprint = placeableObject != null ? placeableObject.footprint : new Rect(roadNode.bottomLeft, roadNode.size);

		indicator = ObjectPool.current.Fetch<ConstructionIndicator>("ConstructionIndicator", true);
		
		// Piecewise objects also get a percent label at the sprite's center, parented to the
		// object.
		if (placeableObject != null && placeableObject.constructionType == PlaceableObject.ConstructionType.Piecewise)
		{
			percentIndicator = Util.Create3D("ZoneText", new Vector3(0, 0, -0.1f), Game.Instance().gameObject);
			percentIndicatorText = percentIndicator.GetComponent<TextMesh>();
			percentIndicatorText.anchor = TextAnchor.MiddleCenter;
			percentIndicatorText.color = Color.white;
			percentIndicatorText.text = percentComplete.ToString("P");
			percentIndicatorText.fontSize = 36;
			percentIndicator.GetComponent<Renderer>().sortingLayerName = "Atmosphere";
			percentIndicator.transform.SetParent(placeableObject.transform);
			percentIndicator.transform.position = placeableObject.GetComponent<SpriteRenderer>().bounds.center;
			percentIndicator.SetActive(true);
			
			indicator.DoFootprint(this, footprint, isDeserialized?0:0.01f);
			indicator.transform.position = new Vector3(indicator.transform.position.x, indicator.transform.position.y, -1);
			return;
		}

		if (placeableObject != null || roadNode != null)
		{
			// A project already in progress shows its status area instead of the footprint.
			if (percentComplete > 0)
				ChangeFootprintIndicatorToStatus();
			else {
				indicator.DoFootprint(this, footprint, isDeserialized?0:0.01f);
				indicator.transform.position = new Vector3(indicator.transform.position.x, indicator.transform.position.y, -1);
			}
			return;
		}
	}
	
	public IEnumerator Cell_Indicator(Vector2 position, float delay, bool isUnderground=false)
	{
		if (delay > 0)
			yield return Util.WaitForRealSeconds(delay);
	
		// Spawns only when the cell has no entry yet, which also covers cells hidden while the
		// delay ran.
		if (!TerrainIndicators.ContainsKey(position))
		{
			TerrainIndicators[position] = ObjectPool.current.Fetch<ConstructionIndicator>("ConstructionIndicator", true);
			TerrainIndicators[position].DoFootprintCell(this, position, 0, isUnderground);
			TerrainIndicators[position].transform.position = new Vector3(TerrainIndicators[position].transform.position.x, TerrainIndicators[position].transform.position.y, -1);
		}
	}
	
	public IEnumerator Rect_Indicator(Rect rect, float delay)
	{
		if (delay > 0)
			yield return Util.WaitForRealSeconds(delay);
	
		// Keyed by the rect's min corner and spawned once.
		if (!TerrainIndicators.ContainsKey(rect.min))
		{
			TerrainIndicators[rect.min] = ObjectPool.current.Fetch<ConstructionIndicator>("ConstructionIndicator", true);
			TerrainIndicators[rect.min].DoFootprint(this, rect, 0);
			TerrainIndicators[rect.min].transform.position = new Vector3(TerrainIndicators[rect.min].transform.position.x, TerrainIndicators[rect.min].transform.position.y, -1);
		}
	}

	public void ChangeFootprintIndicatorToStatus()
	{
		Rect footprint = placeableObject != null ?  placeableObject.footprint : new Rect(roadNode.bottomLeft, roadNode.size);
		// Needs indicator to be set, so it applies only after SetupIndicatorUI has fetched one.
		indicator.DoStatusArea(footprint, percentComplete);
	}
}
