/// <summary>
/// 用数据库风格的系统来检查可以做什么食物，谁可以做这些食物，
/// 以及哪些食物对应哪些订单和顾客
/// </summary>
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class FoodManager
{
    /// <summary>
    /// Not serialized. It is rebuilt by InitFoods, which throws on a second call because Add
    /// rejects names already in the dictionary.
    /// </summary>
    [NonSerialized] private Dictionary<string, Food> menu = new Dictionary<string, Food>();
    public bool deliveryTruckSpawned = false;
    /// <summary>
    /// Shared with DeliveryTruck, which drains it as counters are refilled.
    /// </summary>
    public List<Zone> zonesPendingDelivery = new List<Zone>();
    public static FoodManager instance
    {
        get { return Game.current.foodManager; }
    }

    /// <summary>
    /// 从资源文件夹中加载所有食物资源文件
    /// </summary>
    public void InitFoods()
    {
        foreach(Food food in Resources.LoadAll<Food>("食物"))
        {
            menu.Add(food.name, food);
        }               
    }
    public Food Find(string name)
    {
        if(menu.ContainsKey(name)) return menu[name];
        return null;
    }

    /// <summary>
    /// 获取给定区域中的对象列表
    /// 用于建造物和库存食物
    /// </summary>
    /// <param name="zone"></param>
    /// <returns></returns>
    
    public List<Food> FoodCapabilities(KitchenZone zone)
    {
        Dictionary<string, List<GameObject>> sources;
        return FoodCapabilities(zone, out sources);
    }

    /// <summary>
    /// sources maps both food names and placeable names to the finished objects that supply them,
    /// so a food and an object with the same name share one list.
    /// </summary>
    public List<Food> FoodCapabilities(KitchenZone zone, out Dictionary<string, List<GameObject>> sources)
    {
        List<Food> output = new List<Food>();
        sources = new Dictionary<string, List<GameObject>>();
        List<string> capabilities = new List<string>();

        if(zone == null) return output;

        // Fetch all game objects that are a part of the zone of interest
        foreach(GameObject go in zone.AllGameObjects())
        {
            // Make sure this gameObject is finished being built
            PlaceableObject po = go.GetComponent<PlaceableObject>();
            // Objects without a PlaceableObject, or not finished being built, add neither foods
            // nor capabilities.
            if(po == null || po.constructionState != PlaceableObject.ConstructionState.Finished) continue;

            // Does this object have an inventory of foods?
            if(go.GetComponent<RetailObject>() != null)
            {
                List<Food> inventory = go.GetComponent<RetailObject>().Inventory();

                foreach(Food food in inventory)
                {
                    if(!sources.ContainsKey(food.name))
                    {
                        // Each food is listed once, however many counters stock it.
                        output.Add(food);
                        sources.Add(food.name, new List<GameObject>());
                    }

                    sources[food.name].Add(go);
                }
            }

            // Make a note that we have access to this placeable
            if(!sources.ContainsKey(go.name)) sources[go.name] = new List<GameObject>();
            sources[go.name].Add(go);
            // Capabilities may hold duplicate names when a zone has several copies of one object.
            capabilities.Add(go.name);
        }

        // Loop through all foods in the output, ensuring that we have an appropriate chain of methods to make it
        for(int i = output.Count -1 ; i >= 0; i--)
        {
            if(output[i] != null && !output[i].Available(capabilities)) output.RemoveAt(i);
        }

        return output;
    }

    /// <summary>
    /// 生成船舶的食品清单
    /// </summary>
    /// <param name="zone">正在处理食物的厨房区</param>
    /// <param name="customer">要点餐的乘客</param>
    /// <returns></returns>
    public FoodOrder GenerateOrder(KitchenZone zone, RetailCashRegister register, Agent.Passenger customer)
    {
        FoodOrder order = new FoodOrder();
        List<Food> capabilities = FoodCapabilities(zone, out order.sources);
        // The order's sources stay filled even when null is returned.
        if(capabilities.Count == 0) return null;

        // Fill out the rest of the order
        order.register = register;
        order.Customer = customer;
        order.kitchen = zone;
        // Pre-increments, so the first order at a register gets number 1 and the register's
        // counter advances only when an order is actually created.
        order.number = ++register.NEXT_ORDER_NUMBER;

        // Pick one of the foods this store can make
        order.food.Add(capabilities[UnityEngine.Random.Range(0, capabilities.Count)]);

        return order;
    }
}
