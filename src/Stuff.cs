using System.Collections.Generic;
using UnityEngine;
public class Food : ScriptableObject
{
    public enum Type { Pizza = 0, Coffee, Donut, Crisps }

    public Sprite sprite;
    public Vector2 spriteOffset;

    public Sprite UncookedSprite;
	
    // If GameObject isn't null, this food needs to be prepared
    public GameObject CookedBy;
    public float PreparationDuration = 60f;
	
    public double cost = 10;
    public double revenue = 20;

    /// <summary>
    /// Returns true if food requires preparation by an appliance.
    /// E.g. pizza requires oven, donkeys don't.
    /// </summary>
    public bool RequiresCooking
    {
        get
        {
            return CookedBy != null;
        }
    }

    /// Returns true if the food is availale to sell.
    /// appliances is a list of the appliances in store where this is being sold. 
    public bool Available(List<string> appliances)
    {
        // Matches appliances by GameObject name, so differently named copies of an appliance do
        // not count.
        return !RequiresCooking || appliances.Contains(CookedBy.name);
    }

    public override string ToString()
    {
        return base.name;
    }

    /// <summary>
    /// Cost and revenue scale linearly with n; with the defaults, 3 items cost 30 and earn 60.
    /// </summary>
    public double Cost(int n = 1)
    {
        return cost * n;
    }

    public double Revenue(int n = 1)
    {
        return revenue * n;
    }
}

[System.Serializable]
public class FoodCapacity
{
    public Food food;
    public int quantity;
    public int max_quantity;

    /// <summary>
    /// Derived values are left out of JSON and hidden in the Inspector, so only quantity and
    /// max_quantity persist.
    /// </summary>
    [HideInInspector]
    [Newtonsoft.Json.JsonIgnore]

    public int Missing
    {
        get
        {
            return max_quantity - quantity;
        }
    }

    [Newtonsoft.Json.JsonIgnore]
    [HideInInspector]
    public float PercentLeft
    {
        get
        {
            // Gives infinity or NaN when max_quantity is 0, and neither is below 0.3, so no order
            // follows.
            return (float)quantity / (float)max_quantity;
        }
    }
}
