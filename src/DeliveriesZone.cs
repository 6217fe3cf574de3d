using System;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// A zone to which supplies can be delivered.
/// </summary>
[JsonObject(MemberSerialization.OptIn, IsReference = true)]
public class DeliveriesZone : Zone, IZoneCapacity {
	public DeliveriesZone(ZoneType t) : base(t) {}
	public Zone self { get { return this; } }
	/// <summary>
	/// Recomputed from every cell of the zone on each read.
	/// </summary>
	public int Capacity { get { return coordinates.Sum(e => Game.current.Map().GetCell(e).capacity); } }
	/// <summary>
	/// number of tiles which have supply piles in them
	/// </summary>
	public int nUsed { get { return coordinates.Sum(e => Game.current.Map().GetCell(e).supplyPiles.Count); } }
	/// <summary>
	/// Not clamped, so this goes negative when a zone's tiles hold more piles than their summed
	/// capacity.
	/// </summary>
	public int nAvailable { get { return Capacity - nUsed; } }
	/// <summary>
	/// The first cell of the zone that has room for another pile.
	/// </summary>
	public bool FindSpot(out Vector2 spot) {
		foreach (Vector2 v in coordinates) {
			if (Game.current.Map().GetCell(v).availableCapacity > 0) {
				spot = v;
				return true;
			}
		}
		spot = Vector2.zero;
		return false;
	}

}
