/*
 * Keeps the queue of supply piles awaiting delivery and the allocation logic that fills it.
 * Allocate reuses available piles before buying new ones. RequestDelivery creates hidden, reserved
 * piles, charges their cost and queues them. CheckPendingDeliveries runs at most once per 15 game
 * minutes and either sends one truck carrying the whole queue or, with instant build on, places
 * piles straight into a deliveries zone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Agent;
using UnityEngine;

[Serializable]
public class SupplyController
{
    /// <summary>
    /// Game minute that must be passed before the next check.
    /// </summary>
    private int nextDeliveryAt;
    public List<SupplyPile> pendingDelivery = new List<SupplyPile>();

    public void CheckPendingDeliveries()
    {
        // Example: a check at minute 100 sets 115; calls through minute 115 return early, and
        // minute 116 runs.
        if (nextDeliveryAt >= GameTimer.Minute)
            return;
        nextDeliveryAt = GameTimer.Minute + 15;

        // If game is set to instant build,
        // just teleport supply piles to a supply zone and call it done.

        var anyDeliveryZones = false;
        // True when at least one deliveries zone has a free spot.
        foreach (var z in Zone.FindAll<DeliveriesZone>())
            if (z.nAvailable > 0)
            {
                anyDeliveryZones = true;
                break;
            }

        if (!Game.current.bInstantBuild)
        {
            if (pendingDelivery.Count == 0 || !anyDeliveryZones)
                return;

            // The truck gets a copy of the whole queue, and the queue is then cleared. The piles
            // stay with the truck until it hands back any leftovers.
            var truck = ObjectPool.current.Fetch<SupplyTruck>("Vehicles/Supply Truck", false, newTruck =>
            {
                newTruck.piles = new List<SupplyPile>(pendingDelivery.ToArray());
            });

            Spawner.instance.RequestVehicle(truck, 20.0);

            pendingDelivery.Clear();
            return;
        }

        //teleport them

        var piles = pendingDelivery.ToArray();
        pendingDelivery.Clear();
        // Instant build uses only the first deliveries zone, if any has room. Piles
        // that do not fit are hidden and queued again for the next check.
        var dz = anyDeliveryZones ? (DeliveriesZone)Zone.FindByType(Zone.ZoneType.Deliveries)[0] : null;
        // Each placed pile is moved to a free spot and its delivery runs at once; every other pile
        // is hidden and queued again.
        foreach (var pile in piles)
            if (dz != null && dz.FindSpot(out var spot))
            {   
                pile.gameObject.transform.position = spot;
                
                pile.OnDelivered();
            }
            else
            {
                pile.gameObject.SetActive(false);
                pendingDelivery.Add(pile);
            }
    }

    public SupplyPile FindNearestReadySupplies(ConstructionProject project, string MaterialName, Vector3 agentPosition)
    {
        return null;
    }

    /// <summary>
    /// Reuses the first available pile named like the placeable, targets the placeable's original
    /// position and queues its move at once. If none is found, it buys a new one.
    /// </summary>
    public SupplyPile Allocate(ConstructionProject project, PlaceableObject placeable)
    {
        foreach (SupplyPile supplyPile in GameObject.FindObjectsOfType<SupplyPile>())
        {
            if (placeable.name == supplyPile.name && supplyPile.isAvailable)
            {
                supplyPile.Reserve(project);
                supplyPile.AssignToJobLocation(Game.current.WorldToGameCoords(placeable.OriginalPosition));
                supplyPile.OnDelivered();
                return supplyPile;
            }
        }
        return this.RequestDelivery(project, placeable);
    }

    public List<SupplyPile> Allocate(ConstructionProject project)
    {
        List<SupplyPile> list = new List<SupplyPile>();
        // Position lists are copied so that assigning them does not shrink project.Materials.
        Dictionary<ConstructionMaterial, List<Vector2>> dictionary = new Dictionary<ConstructionMaterial, List<Vector2>>();
        foreach (KeyValuePair<ConstructionMaterial, List<Vector2>> keyValuePair in project.Materials)
        {
            dictionary[keyValuePair.Key] = keyValuePair.Value.ToList<Vector2>();
        }
        foreach (SupplyPile supplyPile in GameObject.FindObjectsOfType<SupplyPile>())
        {
            if (!(supplyPile.material == null) && dictionary.ContainsKey(supplyPile.material) && supplyPile.isAvailable)
            {
                supplyPile.Reserve(project);
                list.Add(supplyPile);
                List<Vector2> positions = dictionary[supplyPile.material];
                // Reserve has just cleared the pile's tasks, so availableQuantity here equals its
                // full quantity.
                this.AssignPositions(supplyPile, supplyPile.availableQuantity, ref positions);
                supplyPile.OnDelivered();
                // Fully covered materials are dropped, so only shortfalls are bought.
                if (dictionary[supplyPile.material].Count == 0)
                {
                    dictionary.Remove(supplyPile.material);
                }
            }
        }
        list.AddRange(this.RequestDelivery(project, dictionary));
        return list;
    }

    /// <summary>
    /// Splits each material's positions into piles of at most maxStackSize. Example: 25 positions
    /// with a stack size of 10 give piles of 10, 10 and 5. The piles are created hidden at the
    /// origin, reserved, charged and queued.
    /// </summary>
    public List<SupplyPile> RequestDelivery(ConstructionProject project, Dictionary<ConstructionMaterial, List<Vector2>> order)
    {
        List<SupplyPile> list = new List<SupplyPile>();
        double totalCost = 0.0;
        string text = string.Empty;
        foreach (ConstructionMaterial constructionMaterial in order.Keys.ToList<ConstructionMaterial>())
        {
            int remainingCount = order[constructionMaterial].Count;
            List<Vector2> positions = order[constructionMaterial];
            while (remainingCount > 0)
            {
                // positions shrinks as AssignPositions removes entries, so the last pile is sized
                // to what remains.
                int stackSize = Mathf.Min(constructionMaterial.maxStackSize, positions.Count);
                SupplyPile supplyPile = this.Create(stackSize, constructionMaterial, Vector3.zero);
                supplyPile.gameObject.SetActive(false);
                supplyPile.Reserve(project);
                list.Add(supplyPile);
                this.AssignPositions(supplyPile, stackSize, ref positions);
                text = text + supplyPile.ToString() + "\n";
                // Foundation projects are priced at the Concrete unit cost, whatever the material.
                if (project.isFoundation)
                {
                    totalCost += (double)supplyPile.quantity * ConstructionMaterial.Find("Concrete").cost;
                }
                else
                {
                    totalCost += supplyPile.price;
                }
                remainingCount -= stackSize;
            }
        }
        if (list.Count > 0)
        {
            Debug.Log("<b>购买" + list.Count + "堆，价格" + totalCost.ToString("C") + ":</b>\n" + text);
            Game.current._money.ChangeBalance(totalCost, project.name);
            this.pendingDelivery.AddRange(list);
        }
        return list;
    }

/// <summary>
/// Buys a one-unit pile named after the placeable, targeted at its original position and charged
/// its create price.
/// </summary>
public SupplyPile RequestDelivery(ConstructionProject project, PlaceableObject placeable)
{
	string text = string.Empty;
	SupplyPile supplyPile = this.Create(placeable, Vector3.zero);
	supplyPile.gameObject.SetActive(false);
	supplyPile.Reserve(project);
	supplyPile.AssignToJobLocation(Game.current.WorldToGameCoords(placeable.OriginalPosition));
	Debug.Log(string.Concat(new object[]
	{
		"<b>购买",
		placeable.name,
		" for ",
		placeable.CreatePrice,
		":</b>\n",
		text
	}));
	Game.current._money.ChangeBalance(placeable.CreatePrice, "已购买" + placeable.name);
	this.pendingDelivery.Add(supplyPile);
	return supplyPile;
}

    /// <summary>
    /// Greedy chain: the first pick is the list's head, and each later pick is the position nearest
    /// the previous one. Picked positions are removed from the caller's list. It stops after n
    /// picks or when the list is empty.
    /// </summary>
    private void AssignPositions(SupplyPile pile, int n, ref List<Vector2> positions)
    {
        Vector2? vector = null;
        while (n > 0 && positions.Count > 0)
        {
            vector = new Vector2?(this.FindNearestPosition(vector, positions));
            pile.AssignToJobLocation(vector.Value);
            positions.Remove(vector.Value);
            n--;
        }
    }

    /// <summary>
    /// With no source it returns the first entry. Otherwise it returns the nearest by straight-line
    /// distance, with ties going to the earlier entry. The collection must not be empty.
    /// </summary>
    private Vector2 FindNearestPosition(Vector2? source, List<Vector2> collection)
    {
        if (source == null)
        {
            return collection[0];
        }
        float nearestDistance = float.PositiveInfinity;
        Vector2 result = collection[0];
        foreach (Vector2 vector in collection)
        {
            float distance = Vector2.Distance(source.Value, vector);
            if (distance < nearestDistance)
            {
                nearestDistance = distance;
                result = vector;
            }
        }
        return result;
    }

    public Dictionary<string, int> Net(List<RequiredMaterialSet> requireds)
    {
        Dictionary<string, int> dictionary = new Dictionary<string, int>();
        foreach (RequiredMaterialSet requiredMaterialSet in requireds)
        {
            // Dictionary.Add throws if two sets have materials with the same name.
            dictionary.Add(requiredMaterialSet.Material.ToString(), requiredMaterialSet.Quantity);
        }
        return this.Net(dictionary);
    }

    /// <summary>
    /// Returns the shortfall per name after subtracting available piles. Example: needing 10 with
    /// piles of 4 and 7 leaves 6, then -1, which removes the entry.
    /// </summary>
    public Dictionary<string, int> Net(Dictionary<string, int> required)
    {
        Dictionary<string, int> dictionary = new Dictionary<string, int>();
        foreach (KeyValuePair<string, int> keyValuePair in required)
        {
            dictionary[keyValuePair.Key] = keyValuePair.Value;
        }
        foreach (SupplyPile supplyPile in GameObject.FindObjectsOfType<SupplyPile>())
        {
            if (dictionary.ContainsKey(supplyPile.name) && supplyPile.isAvailable)
            {
                dictionary[supplyPile.name] -= supplyPile.quantity;
                if (dictionary[supplyPile.name] <= 0)
                {
                    dictionary.Remove(supplyPile.name);
                }
            }
        }
        return dictionary;
    }

    /// <summary>
    /// Sums the quantity of available piles whose name matches the material.
    /// </summary>
    public int Count(ConstructionMaterial material)
    {
        int total = 0;
        foreach (SupplyPile supplyPile in GameObject.FindObjectsOfType<SupplyPile>())
        {
            if (supplyPile.name == material.name && supplyPile.isAvailable)
            {
                total += supplyPile.quantity;
            }
        }
        return total;
    }

    /// <summary>
    /// Picks a random cell of the closest deliveries zone and shifts it by up to half a unit on
    /// each axis. With no zone, it returns the input unchanged.
    /// </summary>
    public static Vector2 NearestDeliveriesZoneSpot(Vector2 fromPosition, out Zone nearestZone)
    {
        nearestZone = Zone.GetClosestZone(fromPosition, Zone.ZoneType.Deliveries);
        if (nearestZone == null)
        {
            return fromPosition;
        }
        Vector2 result = nearestZone.coordinates[UnityEngine.Random.Range(0, nearestZone.coordinates.Count)];
        result.x += UnityEngine.Random.Range(-0.5f, 0.5f);
        result.y += UnityEngine.Random.Range(-0.5f, 0.5f);
        return result;
    }

    public SupplyPile Create(PlaceableObject obj, Vector3 position)
    {
        // A placeable item is a one-unit pile with no material, identified only by its name.
        SupplyPile supplyPile = this.Create(1, (ConstructionMaterial)null, position);
        supplyPile.name = obj.name;
        return supplyPile;
    }

    public SupplyPile Create(int quantity, string name, Vector3 position)
    {
        ConstructionMaterial constructionMaterial = ConstructionMaterial.Find(name);
        SupplyPile supplyPile = this.Create(quantity, constructionMaterial, position);
        // Unknown names still produce a pile; the name is stored directly because there is no
        // material to supply it.
        if (constructionMaterial == null)
        {
            supplyPile.name = name;
        }
        return supplyPile;
    }

    public SupplyPile Create(int quantity, ConstructionMaterial material, Vector3 position)
    {
        GameObject gameObject = ObjectPool.current.Fetch("NonPlaceable/SupplyPile", true, null);
        // The z coordinate is fixed at -0.01, and the z of position is ignored.
        gameObject.transform.position = new Vector3(position.x, position.y, -0.01f);
        gameObject.name = "补给";
        SupplyPile supplyPile = gameObject.GetComponent<SupplyPile>();
        supplyPile.material = material;
        supplyPile.quantity = quantity;
        return supplyPile;
    }
}
