/*
 * Holds the sector map and runs the jobs that rebuild it. Queued jobs run one at a time as Update
 * advances them, while Sync runs a job at once on the calling thread. CalculateAllSectors
 * flood-fills the map into numbered sectors and stores them on the game and in Sectors. It then
 * marks secure sectors by walking sector adjacency from the sector at (0,0) toward each security
 * zone. Gate desks get their security zones from a separate walk from the first dropoff zone,
 * which SectorsRebuildRequest triggers after a rebuild.
 */
using System;
using UnityEngine;
using System.Linq;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;

[Serializable]
public class TileCache
{
	[JsonIgnore]
	private bool isRunning;
	[JsonIgnore]
	private Game _game;

	/// <summary>
	/// driveable and Sectors are the only fields serialized to JSON; the runtime state is ignored.
	/// </summary>
	public float[][] driveable;
	public int[][] Sectors;

	[JsonIgnore]
	private List<ThreadedJob> jobs = new List<ThreadedJob>();


	public TileCache()
	{
		_game = Game.current;
	}

	/// <summary>
	/// Each call either starts the head job or polls it. A finished job is dropped and the next one
	/// starts on a later call, so queued jobs never overlap.
	/// </summary>
	public void Update()
	{
		if(jobs.Count > 0)
		{
			if(!isRunning)
			{
				jobs[0].Start();
				isRunning = true;
			}
			else if(jobs[0].Update())
			{
				isRunning = false;
				ThreadedJob done = jobs[0];
				jobs.Remove(done);
				done = null;
			}
		}
	}
	
	public void Sync(RebuildRequest job)
	{
		// Job_Complete is called directly, so OnFinished overrides such as the gate refresh in
		// SectorsRebuildRequest do not run on this path.
		job.Thread();
		job.Job_Complete();
	}

	public void Async(RebuildRequest job)
	{
		jobs.Add(job);
	}
	

	public void CalculateAllSectors()
	{
		// Sector ids start at 1 because 0 marks divider and separating tiles and -1 marks
		// unlabelled tiles.
		int idc = 1;
		GameMap map = Game.Instance().Map();

		Vector2 currentTile;
		Dictionary<int, Sector> newSectors = new Dictionary<int, Sector>();
		HashSet<Vector2> visited = new HashSet<Vector2>();
		// tileQueue continues the sector being filled and is drained first. nextTiles holds tiles
		// across a boundary, so a new sector starts only after the current one is finished.
		Stack<Vector2> tileQueue = new Stack<Vector2>();
        Stack<Vector2> nextTiles = new Stack<Vector2>();
		int[][] tileArray = Util.CreateIntArray(Game.current.size_x, Game.current.size_y, -1);
		
		// border them off
		foreach(Vector2 spot in Game.current.Map().SecureAreaDividerTiles)
		{
			visited.Add(spot);
			tileArray[(int)spot.x][(int)spot.y] = 0;
		}
		// Reused for every tile; inBoundsMask marks which entries hold a neighbour inside the map (1
		// left, 2 down, 4 right, 8 up), so stale entries are skipped. At (0,0) it is 12: only
		// right and up.
		Vector2[] directions = new Vector2[] { Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero };
		tileQueue.Push(Vector2.zero);
		int debug_floodfillCycles = 0;

		// Scan
		while(tileQueue.Count > 0 || nextTiles.Count > 0)
		{
			if (tileQueue.Count > 0)
                currentTile = tileQueue.Pop();
            else 
                currentTile = nextTiles.Pop();

			debug_floodfillCycles++;

			// 0 1 2 3
			int inBoundsMask = 0;
            if (currentTile.x > 0)
			{
                directions[0].x = currentTile.x - 1;
                directions[0].y = currentTile.y;
                inBoundsMask += 1;
			}
            if (currentTile.y > 0)
			{
                directions[1].x = currentTile.x;
                directions[1].y = currentTile.y - 1;
                inBoundsMask += 2;
			}
            if (currentTile.x < Game.current.size_x - 1)
			{
                directions[2].x = currentTile.x + 1;
                directions[2].y = currentTile.y;
                inBoundsMask += 4;
			}
            if (currentTile.y < Game.current.size_y - 1)
			{
                directions[3].x = currentTile.x;
                directions[3].y = currentTile.y + 1;
                inBoundsMask += 8;
			}

            // A tile still unlabelled when popped opens a new sector: the first tile, (0,0), gets
            // 1 and idc becomes 2, unless it is a divider.
            if (tileArray[(int)currentTile.x][(int)currentTile.y] == -1)
            {
                tileArray[(int)currentTile.x][(int)currentTile.y] = idc;
                idc++;
            }


            for (int i = 0; i < 4; i++)
			{
				// power selects the bit for entry i, e.g. i = 2 gives 4, the right neighbour; an
				// entry whose bit is clear still holds an earlier tile's values and is skipped.
				int power = (int)Math.Pow(2, i);
	            if ((inBoundsMask & power) != power)
	                continue;

                Vector2 looking = directions[i];
                if (visited.Contains(looking))
                    continue;

				// Cells with raw Walkable below 1 that are not doors form sectors; walkable cells
				// and doors become 0-labelled separators.
				if(Cell.At(looking).GetPropertyRaw(Cell.Property.Walkable) < 1 && !Game.current.Map().IsProperty(Cell.Property.Door, looking))
				{
					// The neighbour joins the current sector only when the current tile has a real
					// id and both lie in the same zone. Otherwise it waits in nextTiles unvisited,
					// may be queued more than once, and gets a fresh id when first popped
					// unlabelled.
					if(tileArray[(int)currentTile.x][(int)currentTile.y] != 0 && 
						Zone.FindAt(currentTile) == Zone.FindAt(looking))
					{
						tileArray[(int)looking.x][(int)looking.y] = tileArray[(int)currentTile.x][(int)currentTile.y];
						tileQueue.Push(looking);
						visited.Add(looking);
					}
					else
					{
						nextTiles.Push(looking);
					}
				}
                else
                {
					tileArray[(int)looking.x][(int)looking.y] = 0;
                    nextTiles.Push(looking);
					visited.Add(looking);
                }
			}
            visited.Add(currentTile);
		}
		
		for (int i = 1; i < idc; i++)
		{
			Sector sc = new Sector(i, tileArray);
			newSectors.Add(i, sc);
		}
		// Sectors_ByID must be replaced before CalcSecureAreas, which reads it.
		Game.current.Sectors_ByID = newSectors;
		Sectors = tileArray;
		
		CalcSecureAreas();
	}
	
	
	

	/// <summary>
	/// Collects walkable, non-door tiles reachable from start; start itself is always included.
	/// </summary>
	public static List<Vector2> FloodfillOut(Vector2 start, int distance)
	{
		Game instance = Game.current;

		HashSet<Vector2> visited = new HashSet<Vector2>();
		Stack<Vector2> tileStack = new Stack<Vector2>();
        Stack<Vector2> nextTiles = new Stack<Vector2>();
		List<Vector2> result = new List<Vector2>();
		result.Add(start);
		List<Vector2> directions = new List<Vector2>(4);

		tileStack.Push(start);
		while(tileStack.Count > 0)
		{
			Vector2 currentTile = tileStack.Pop();
			// Range is tested when a tile is popped, so neighbours of an in-range tile enter
			// result even past distance but are not expanded. From (5,5) with distance 2, (8,5) is
			// reached via (7,5) and stops there.
			if(isBeyondDistance(start, currentTile, distance))
			{
				visited.Add(currentTile);
			}
			else
			{
				directions.Clear();
				if(currentTile.x > 0)
				    directions.Add( new Vector2(currentTile.x - 1, currentTile.y) );
				if(currentTile.y > 0)
				    directions.Add( new Vector2(currentTile.x, currentTile.y - 1) );
				if(currentTile.x < Game.current.size_x - 1)
				    directions.Add( new Vector2(currentTile.x + 1, currentTile.y) );
				if(currentTile.y < Game.current.size_y - 1)
				    directions.Add( new Vector2(currentTile.x, currentTile.y + 1) );

                foreach (Vector2 look in directions)
                {
                    if (visited.Contains(look)) continue;
                    if(Cell.At(look).walkable && !instance.Map().IsProperty(Cell.Property.Door, look))
                    {
                        result.Add(look);
                        tileStack.Push(look);
                        visited.Add(look);
                    }
                    else
                    {
                        visited.Add(look);
                    }
                }
                visited.Add(currentTile);
			}
		}
		return result;
	}
	
	private static bool isBeyondDistance(Vector2 start, Vector2 test, int maxDistance)
	{
	    // Euclidean and strict, so a tile exactly distance away is still in range.
	    return Vector2.Distance(start, test) > maxDistance;
	}
	
	
	public void RecalcGateSecurityRecalc()
	{
		GateAgentDesk[] fs = UnityEngine.Object.FindObjectsOfType<GateAgentDesk>();
		foreach(GateAgentDesk gd in fs)
		{
			Sync(new GateSecurityRebuildRequest(gd));
		}
	}
	
	public void CalcGateSecurity(GateAgentDesk gateDesk){
		List<Zone> result = new List<Zone>();
		// Without a dropoff zone, (1,1) serves as the start; otherwise the first coordinate of the
		// first dropoff zone.
		Vector2 dropoffTarget = (Zone.FindByType(Zone.ZoneType.Dropoffs).Count == 0) ? new Vector2(1,1) : Zone.FindByType(Zone.ZoneType.Dropoffs)[0].coordinates[0];  // get first dropoff zone
		Sector dropoffSector = Sector.At(dropoffTarget);

		// securedBy receives every security zone met on any sector path from the dropoff sector to
		// the desk's sector.
		BreadthFirstSecurity(dropoffSector, Sector.At(gateDesk.placeableObject.MiddleGamePosition()), new LinkedList<Sector>(), ref gateDesk.securedBy);
	}
	
	public void CalcSecureAreas()
	{
		if(Game.current.Map().ZonesByType(Zone.ZoneType.Security).Count == 0)
		{
			foreach (KeyValuePair<int, Sector> node in Game.current.Sectors_ByID)
			{
				Game.current.Sectors_ByID[node.Key].isSecure = false;
			}
			return;
		}
		
		List<List<Sector>> passesThrough = new List<List<Sector>>(Game.current.Map().ZonesByType(Zone.ZoneType.Security).Count);
		foreach(Zone z in Game.current.Map().ZonesByType(Zone.ZoneType.Security))
		{
			List<Sector> res = new List<Sector>();
			
			Sector dropoffSector = Sector.At(new Vector2(0, 0));
			
			Sector targetSector = Sector.At(z.coordinates[0]);
			
			
			BreadthFirstAllPassed(dropoffSector, targetSector, new LinkedList<Sector>(), ref res);
			// The zone's own sector is removed from its list, so it cannot be marked insecure
			// through that list.
			res.Remove(targetSector);
			passesThrough.Add(res);
		}
		List<Sector> testResult;
		if(passesThrough.Count == 1)
		{
			testResult = passesThrough[0];
		} else
		{
			// With several zones, only sectors on every zone's list survive; e.g. lists {A,B,C}
			// and {B,C,D} leave {B,C}.
			testResult = passesThrough.Skip(1).Aggregate<List<Sector>, HashSet<Sector>>(
				new HashSet<Sector>(passesThrough.First()),
				(h, e) => { h.IntersectWith( e ); return h; } ).ToList();
		}
		
		// All sectors are marked secure first, then those in testResult are reset, so these two
		// loops must run in this order.
		foreach (KeyValuePair<int, Sector> node in Game.current.Sectors_ByID)
		{
			Game.current.Sectors_ByID[node.Key].isSecure = true;
		}
		foreach(Sector _sector in testResult)
		{
			_sector.isSecure = false;
		}
	}
	
	/// <summary>
	/// Recursive depth-first walk. allPassed gains start, every sector reachable from it without
	/// entering a security-zone sector, and the security sectors bordering that region. visited
	/// holds only the current path and is unwound after each recursion, so a sector can be walked
	/// again along another path.
	/// </summary>
	public void BreadthFirstAllPassed(Sector start, Sector endNode, LinkedList<Sector> visited, ref List<Sector> allPassed)
	{
		LinkedList<Sector> nextJumps = new LinkedList<Sector>(start.adjacentSectors);
		
		if(!allPassed.Contains(start))
			allPassed.Add(start);
		
		foreach(Sector next in nextJumps)
		{
			if (visited.Contains(next))
                continue;
			// On meeting a bordering security sector, the current path plus that sector are added,
			// and this first scan stops at the first match.
			if(next.definedZone != null 
				&& next.definedZone.type == Zone.ZoneType.Security)
			{
				visited.AddLast(next);

				foreach(Sector sector in visited)
				{
					if(!allPassed.Contains(sector))
						allPassed.Add(sector);
				}
				visited.RemoveLast();
				break;
			}
		}
		
		foreach(Sector next in nextJumps)
		{
			if (visited.Contains(next) || (next.definedZone != null && next.definedZone.type == Zone.ZoneType.Security))
                continue;

            visited.AddLast(next);
			
			BreadthFirstAllPassed(visited.Last.Value, endNode, visited, ref allPassed);
			
            // This node leads to a dead end; remove it from the current path
            visited.RemoveLast();
		}
	}
	
	/// <summary>
	/// Recursive depth-first walk over every simple sector path from start to endNode, adding each
	/// distinct security zone on a path's sectors. start is not on visited, so its own zone is not
	/// checked.
	/// </summary>
	public void BreadthFirstSecurity(Sector start, Sector endNode, LinkedList<Sector> visited, ref List<Zone> securityZonesPassed)
	{
		LinkedList<Sector> nextJumps = new LinkedList<Sector>(start.adjacentSectors);

		foreach(Sector next in nextJumps)
		{
			if (visited.Contains(next))
                continue;
			if(next == endNode)
			{
				visited.AddLast(next);
				foreach(Sector _sector in visited)
				{
					if (_sector.isZone && _sector.definedZone.type == Zone.ZoneType.Security && !securityZonesPassed.Contains(_sector.definedZone))
						securityZonesPassed.Add(_sector.definedZone);
				}
				visited.RemoveLast();
				break;
			}
		}
		
		foreach(Sector next in nextJumps)
		{
			if (visited.Contains(next) || next == endNode)
                continue;

            visited.AddLast(next);
			
			BreadthFirstSecurity(visited.Last.Value, endNode, visited, ref securityZonesPassed);
			
            // This node leads to a dead end; remove it from the current path
            visited.RemoveLast();
		}
	}
}

public class SectorsRebuildRequest : RebuildRequest
{

	public SectorsRebuildRequest()
	{
	}

	public override void Thread()
	{
        cache.CalculateAllSectors();
	}

    /// <summary>
    /// Gate security depends on the new sectors, so it is refreshed after the rebuild finishes
    /// rather than inside Thread.
    /// </summary>
    protected override void OnFinished()
    {
        base.OnFinished();
        Game.current.Map().tileCache.RecalcGateSecurityRecalc();
    }
}

public abstract class RebuildRequest : ThreadedJob
{
	protected long t_start;
	public abstract void Thread();
	/// <summary>
	/// cache and game are captured from Game.current when the request is constructed.
	/// </summary>
	protected TileCache cache = Game.current.Map().tileCache;
	protected Game game = Game.current;
 
    protected override void OnFinished()
    {
		Job_Complete();
    }

	/// <summary>
	/// Exceptions from Thread are logged and not rethrown.
	/// </summary>
	protected override void ThreadFunction()
	{
		try
		{
			t_start = System.DateTime.Now.Ticks;
			Thread();
		}
		catch( System.Exception e)
		{
		    Debug.Log(e.ToString());
		}
	}

	public void Job_Complete()
	{
	}
}
