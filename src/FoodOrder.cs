/*
 * Describes one passenger's food order, which moves from register to kitchen to tray. CaptureSale
 * books its revenue on the register. Food items are parented onto the tray prefab.
 * ReadyForDelivery compares the ItemsReady counter with the item count. Ingredient sources are not
 * saved and are rebuilt after loading.
 */
using Agent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using UnityEngine;
using Newtonsoft.Json;


[JsonObject(IsReference = true)]
public class FoodOrder
{
    public Passenger Customer;
    public PlaceableObject PrepCart;
    public List<Food> food = new List<Food>();
    public int number;
    public bool canceled;
    public bool ready;
    public MarkerContainer Prep_marker;
    public RetailCashRegister register;
    public KitchenZone kitchen;
    public int ItemsReady;
    public Prefab tray;
    [JsonIgnore]
    public Dictionary<string, List<GameObject>> sources;


    public void CaptureSale()
    {
        // Adds the summed Revenue(1) of every item to the register's money owed; each call adds it
        // again.
        register.money_owed += food.Sum(e => e.Revenue(1));
    }

    public void PutOnTray(Prefab _food, Vector2 offset)
    {
        _food.GetComponent<SpriteRenderer>().sortingLayerName = "Entities";
        // Drawn one sorting step above the tray, then parented to it so the food moves with the
        // tray.
        _food.GetComponent<SpriteRenderer>().sortingOrder = tray.gameObject.GetComponent<SpriteRenderer>().sortingOrder + 1;
        _food.transform.position = tray.transform.position + (Vector3)offset;
        _food.transform.parent = tray.transform;
    }

    [JsonIgnore]
    public bool RequiresAnyCooking
    {
        get
        {
            for (int i = 0; i < food.Count; i++)
            {
                if (food[i].RequiresCooking)
                    return true;
            }
            return false;
        }
    }

    [JsonIgnore]
    public bool ReadyForDelivery
    {
        get
        {
            // An order with no food and ItemsReady at 0 counts as ready.
            return food.Count == ItemsReady;
        }
    }


    [OnDeserialized]
    internal void OnDeserializedMethod(System.Runtime.Serialization.StreamingContext context)
    {
        // The hook is inserted at the front of the queue, ahead of hooks already added, and
        // rebuilds sources from the restored kitchen.
        GameSerializer.postConfigureHooks.Insert(0, () =>
        {
            FoodManager.instance.FoodCapabilities(kitchen, out sources);
        });
    }
}
