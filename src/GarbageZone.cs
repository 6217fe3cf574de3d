/*
 * Defines the garbage storage zone, whose capacity and usage are summed over its cells. It also
 * starts the garbage-truck service. CheckSpawnTruck requests a truck bound to all garbage zones
 * and charges the service fee only when nRespawns is 0. FindMembers collects the distinct
 * dumpsters and loose bags inside the zone.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

[System.Serializable]
public class GarbageZone : Zone, IZoneCapacity
{
	public GarbageZone(ZoneType t) : base(t)
	{
	}
	public static void CheckSpawnTruck2()
    {
		CheckSpawnTruck(0);
    }

	public static void CheckSpawnTruck(int nRespawns = 0) {
		int len = Zone.FindAll<GarbageZone>().Count;

		// Needs at least one garbage zone; a truck is requested while nRespawns is below 3, so
		// counts 0, 1 and 2 spawn one and 3 does not.
		if (len > 0 && (nRespawns == 0 || nRespawns < 3)) {
			if (nRespawns == 0) {
				Game.current._money.ChangeBalance (-100.0, "垃圾服务");
			}
			
			Spawner.instance.RequestVehicle(ObjectPool.current.Fetch<Agent.GarbageTruck>("Vehicles/Garbage Truck", false, delegate (Agent.GarbageTruck truck) {
				truck.zones = Zone.FindAll<GarbageZone>();
				truck.nRespawns = nRespawns;
			}), 20);
		} else {
			Debug.Log ("无垃圾区。服务未启用。");
		}
	}

	public Zone self { get { return this; } }
    public int Capacity
    {
        get
        {
            // Cells under a dumpster count that dumpster's per-cell share, and other cells count
            // their own capacity.
            return coordinates.Sum(e => Game.current.Map().GetCell(e).capacity);
        }
    }

    public int nUsed
    {
        get
        {
            return coordinates.Sum(e => Game.current.Map().GetCell(e).trashBags.Count);
        }
    }

    public int nAvailable
    {
        get
        {
            return Capacity - nUsed;
        }
    }

	public void FindMembers(ref List<Dumpster> dumpsters, ref List<TrashBag> bags)
	{
		foreach (Vector2 v in coordinates) {
			Cell p = Cell.At (v);
			// A dumpster cell contributes only its dumpster, added once even when it covers
			// several cells; bags on that cell are not listed separately.
			if (p.dumpster != null) {
				if (!dumpsters.Contains (p.dumpster)) {
					dumpsters.Add (p.dumpster);
				}
			} else {
				foreach (TrashBag bag in p.trashBags) {
					if (!bags.Contains (bag)) {
						bags.Add (bag);
					}
				}
			}
		}
	}
}
