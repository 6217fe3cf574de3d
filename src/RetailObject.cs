/*
 * Keeps per-food stock for a shop fixture in a dictionary keyed by Food, which Start builds from
 * the Capacity array set in the inspector. Add and Take change quantities. After each successful
 * Take, CheckOrderMore may queue the fixture's zone with FoodManager for a delivery. GetData and
 * ReturnData carry the Capacity array and the inventory entries through saving and loading. The
 * hover and inspect methods build their text from the same dictionary.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

public class RetailObject : MonoBehaviour, IJsonSaveable, ICustomHover
{

    public FoodCapacity[] Capacity;
    
    // Stores the quantity left for each food.
    private Dictionary<Food, FoodCapacity> inventory = new Dictionary<Food, FoodCapacity>();

    /// <summary>
    /// Save snapshot. The dictionary is stored as a list of its values, because each FoodCapacity
    /// already carries its own food key.
    /// </summary>
    class RetailObjectData
    {
        public FoodCapacity[] Capacity;
        public List<FoodCapacity> inventory;
    }

    public string Hover_Heading()
    {
        return gameObject.name;
    }

    public string Hover_SubHeading()
    {
        return "物品栏：";
    }

    public string Hover_OtherText()
    {
        string text = string.Empty;

        foreach (var kV in inventory)
        {
            FoodCapacity capacity = kV.Value;
            // Each entry's line reads quantity/max followed by the food name, for example " * 4/10
            // Pizza".
            text += " * " + capacity.quantity + "/" + capacity.max_quantity + " " + capacity.food.name;
            if(capacity.food.RequiresCooking)
            {
                text += "(需要" + capacity.food.CookedBy.name + ")";
            }
            text += "\n";
        }

        return text;
    }

    public object GetData(object obj = null)
    {
        return new RetailObjectData()
        {
            Capacity = this.Capacity,
            inventory = inventory.Values.ToList()
        };
    }

    public void ReturnData(object obj)
    {
        var data = obj as RetailObjectData;
        Capacity = data.Capacity;
        // The dictionary is cleared first so that entries added by Start or by an earlier load
        // don't collide with Add, which throws on a duplicate key.
        inventory.Clear();
        foreach (var fc in data.inventory)
        {
            inventory.Add(fc.food, fc);
        }
    }

    GameObject IJsonSaveable.gameObject { get { return base.gameObject; } }

    void Start()
    {
        // The dictionary holds the same FoodCapacity objects as Capacity, so quantity changes also
        // show up in the array.
        foreach(var fc in Capacity)
        {
            if(fc.food == null)
            {
                Debug.Log("FoodCapacity.food is null..");
                continue;
            }
            if (inventory.ContainsKey(fc.food))
            {
                // For a food listed twice, the first entry is kept and later entries only
                // overwrite its max_quantity.
                inventory[fc.food].max_quantity = fc.max_quantity;
                continue;
            }
            inventory.Add(fc.food, fc);
        }
    }

    /// <summary>
    /// How many items we need left before the storage is full
    /// </summary>
    public int NeededToRefill(Food food)
    {
        if (food == null) // null food means everything. 
        {
            int i = 0;
            foreach (var kV in inventory)
            {
                i += kV.Value.Missing;
            }
            return i;
        }
        
        // Throws if the food isn't stocked here. With max 10 and quantity 4, the result is 6.
        return inventory[food].Missing;
    }

    /// <summary>
    /// Adds the food to the storage, or returns false if it isn't stocked here.
    /// </summary>
    public bool Add(Food food, int n = 1)
    {
        if (inventory.ContainsKey(food))
        {
            // The quantity is clamped into 0..max. With quantity 8, max 10 and n 5, the result is
            // 10, and the extra units are dropped without notice.
            inventory[food].quantity = Mathf.Clamp(inventory[food].quantity + n, 0, inventory[food].max_quantity);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Takes the food from the storage, or returns false if it's not available.
    /// </summary>
    public bool Take(Food food, int n = 1)
    {
        // If there isn't enough stock, nothing is removed and the call fails as a whole, with no
        // partial take.
        if (inventory.ContainsKey(food) && inventory[food].quantity >= n)
        {
            if (this.name.Contains("Refri"))
            {

            }
            else if (this.name.Contains("仓库"))
            {
                AkSoundEngine.PostEvent("Storage_Grab", this.gameObject);
            }
            inventory[food].quantity -= n;
            CheckOrderMore(food);
            return true;
        }
        return false;
    }

    public List<Food> Inventory()
    {
        List<Food> supported = new List<Food>();
        foreach (var kV in inventory)
        {
            // Only foods with stock left are listed, even though empty foods stay in the
            // dictionary.
            if(kV.Value.quantity > 0)
                supported.Add(kV.Key);
        }
        return supported;
    }

    public string Inspect(GameObject tab)
    {
        string text = "Inventory:\n";
        text += inventory.Join((e) => " - " + e.Value.quantity + "x " + e.Key, "\n");
        return text;
    }


    void CheckOrderMore(Food food)
    {
        float pcleft = inventory[food].PercentLeft;

        // With quantity 2 and max 10, PercentLeft is 0.2, which is below 0.3, so a delivery is
        // requested.
        if(pcleft < 0.3f)
        {
            var zone = Zone.FindAt(Game.current.WorldToGameCoords(transform.position));
            if (zone != null)
            {
                // A zone is queued only once. The deliveryTruckSpawned flag makes several low
                // stocks share a single truck request.
                if (!FoodManager.instance.zonesPendingDelivery.Contains(zone))
                {
                    FoodManager.instance.zonesPendingDelivery.Add(zone);
                    if (!FoodManager.instance.deliveryTruckSpawned)
                    {
                        Debug.Log("送货卡车已安排");
                        FoodManager.instance.deliveryTruckSpawned = true;
                        Spawner.instance.RequestVehicle(ObjectPool.current.Fetch<Agent.DeliveryTruck>("Vehicles/Delivery Truck", false, (truck) =>
                        {
                        }), 20d);
                    }
                }               
            }
        }
    }


    public void InspectActivate(GameObject tab)
    {
        if (Debug.isDebugBuild)
        {
            // This button only appears in debug builds. It lowers every food by 10, floored at 0
            // and capped at 100, and may trigger orders.
            tab.GetComponent<UITab>().AddButton("drop inv", () =>
            {
                foreach (var kV in inventory)
                {
                    kV.Value.quantity = Mathf.Clamp(kV.Value.quantity - 10, 0, 100);
                    CheckOrderMore(kV.Key);
                }
            });
        }
    }
}
