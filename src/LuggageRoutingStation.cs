/*
 * Decides whether a luggage routing station can work. It needs a secure area, adjacent road nodes,
 * active transport-network links on both its consumer and producer sides, and a functional hangar
 * with a luggage car. Results are cached in FunctionalErrors. The station registers with
 * FunctionalObjectManager when construction completes; on destroy it unregisters and marks any
 * luggage waiting at it as lost.
 */
using UnityEngine;
using System.Collections.Generic;

[RequireComponent(typeof(NetworkAttachable))]
public class LuggageRoutingStation : MonoBehaviour, IFunctionalObject {
	
	GameObject IFunctionalObject.gameObject { get { return gameObject; } }
	public List<string> FunctionalErrors { get; set; }
	public NetworkAttachable connection;
	
	public bool IsFunctional(bool realtime = false)
	{
		// Returns the cached result unless realtime is requested.
		if (!realtime && FunctionalErrors != null)
			return FunctionalErrors.Count == 0;
		
		FunctionalErrors = new List<string>();
		
		if (!GetComponent<PlaceableObject>().InSecureArea())
			FunctionalErrors.Add("需要安全区域。");

		if (SurroundingRoadnodes().Count == 0)
			FunctionalErrors.Add("需要邻近道路或滑行道。");

		if (connection.consumer == null || !connection.consumer.isActive)
			FunctionalErrors.Add("需要通过运输网络与售票台连接。");
		
		if (connection.producer == null || !connection.producer.isActive)
			FunctionalErrors.Add("需要通过运输网络与行李传送带连接。");

		bool found = false;
		foreach (Hangar hangar in ObjectCache.instance.hangars)
		{
			if (hangar.HasLuggageCar() && hangar.IsFunctional(false))
			{
				found = true;
				break;
			}
		}
		if (!found)
			FunctionalErrors.Add("至少需要一个拥有行李车的可运行机库。");
		
		return FunctionalErrors.Count == 0;
	}
	
	public bool OutdoorConsumerCapable()
	{
		// Still true when the only error is a transport-network message and the consumer side is
		// active, that is, when just the producer link is missing.
		return IsFunctional(true) || (FunctionalErrors.Count == 1 && FunctionalErrors[0].Contains("运输网络") && (connection.consumer != null && connection.consumer.isActive));
	}
	
	public bool OutdoorProducerCapable()
	{
		return IsFunctional(true) || (FunctionalErrors.Count == 1 && FunctionalErrors[0].Contains("运输网络") && (connection.producer != null && connection.producer.isActive));
	}
	
	// Get all roadnodes adjacent to this object (including diagonals)
	public List<RoadNode> SurroundingRoadnodes()
	{
		Rect rect = GetComponent<PlaceableObject>().GetRect();
		// Scans a ring one tile wide around the rect; for example, a 2x1 rect gives a 4x3 grid
		// whose border holds 10 cells.
		int height = (int) rect.size.y + 2;
		int width = (int) rect.size.x + 2;
		
		List<RoadNode> tmp2 = new List<RoadNode>();
		
		for (int i = 0; i < height; i++)
		{
			for (int j = 0; j < width; j++)
			{
				if (j == 0 || i == 0 || i == height - 1 || j == width - 1)
				{
					Vector2 nonlocal = new Vector2(rect.min.x + j - 1, rect.min.y + i - 1);
					RoadNode rn = RoadNode.At(nonlocal);
					if (rn != null)
					{
						// Keeps each road node only once in the result.
						if (!tmp2.Contains(rn))
							tmp2.Add(rn);
					}
				}
			}
		}
		
		return tmp2;
	}

	private void Awake()
	{
		connection = GetComponent<NetworkAttachable>();
	}
	
	void OnConstructionComplete()
	{
		FunctionalObjectManager.Register(this);
	}
	
	void OnDestroy()
	{
		if (Game.isQuitting)
			return;
		
		FunctionalObjectManager.UnRegister(this);
		
		// Cancel all pickups on the routing station if there is one
		foreach (Luggage bag in GameObject.FindObjectsOfType<Luggage>())
		{	
			if (bag.state == Luggage.State.ReadyRouter && bag.destination == connection)
				bag.SetLost("LuggageRoutingStation destroyed");
		}
	}
}
