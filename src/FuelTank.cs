/*
 * Stores fuel and animates pumping between any two fuel containers. Transfer is a coroutine that
 * moves fuel from source to target in steps each frame while dashed lines crawl between them, then
 * notifies both sides through fuel_transfer_done. When a tank falls below RefuelLevel of its
 * Capacity, it orders a pooled delivery truck sized to top it up, charges the money account and
 * sets scheduledRefuel. That flag stays set until a transfer into the tank ends. The tank
 * registers as a functional object when construction completes, and it counts as functional only
 * when road nodes touch its footprint.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Agent;
using UnityEngine;

public class FuelTank : MonoBehaviour, IFuelContainer, IJsonSaveable, IFunctionalObject
{
    private class FuelTankData
    {
        public float m_FuelLevel;
        public float Capacity;
        public float RefuelLevel;
        public bool scheduledRefuel;
    }

    public bool scheduledRefuel;

    public float m_FuelLevel = 200000.0f;
    public float Capacity = 200000.0f;
    /// <summary>
    /// Fraction of Capacity, 0.3 here, below which fuel_transfer_done orders a refill.
    /// </summary>
    public float RefuelLevel = 0.3f;
    public float FuelLevel { get { return m_FuelLevel; } }
    public float PercentFull
    {
        get { return m_FuelLevel / Capacity; }
    }

    public List<string> FunctionalErrors { get; set; }
    public bool IsFunctional(bool realtime = false)
    {
        // Returns the cached result unless realtime is set or no check has run yet.
        if (!realtime && FunctionalErrors != null) return FunctionalErrors.Count == 0;
        FunctionalErrors = new List<string>();
        if (SurroundingRoadnodes().Count == 0)
            FunctionalErrors.Add("需要邻近道路或滑行道。");
        return FunctionalErrors.Count == 0;
    }
    /// <summary>
    /// Collects the distinct road nodes on the ring of cells one step outside the placed rectangle.
    /// A 2 by 3 footprint gives a 4 by 5 scan whose 14 border cells are checked.
    /// </summary>
    public List<RoadNode> SurroundingRoadnodes()
    {
        var r = GetComponent<PlaceableObject>().GetRect();
        var rows = (int)r.size.y + 2;
        var cols = (int)r.size.x + 2;
        var list = new List<RoadNode>();
        for (int i = 0; i < rows; i++)
        {
            for (int j = 0; j < cols; j++)
            {
                // Skips the interior cells, which are the footprint itself.
                if (j > 0 && i > 0 && i < rows - 1 && j < cols - 1) continue;
                Vector2 v = new Vector2(r.min.x + j - 1, r.min.y + i - 1);
                var node = RoadNode.At(v);
                if (node != null && !list.Contains(node)) list.Add(node);
            }
        }
        return list;
    }

    /// <summary>
    /// obj is ignored, and a fresh FuelTankData is returned each time.
    /// </summary>
    public object GetData(object obj = null)
    {
        return new FuelTankData
        {
            m_FuelLevel = m_FuelLevel,
            Capacity = Capacity,
            RefuelLevel = RefuelLevel,
            scheduledRefuel = scheduledRefuel
        };
    }

    public void ReturnData(object obj)
    {
        FuelTankData d = obj as FuelTankData;
        m_FuelLevel = d.m_FuelLevel;
        Capacity = d.Capacity;
        RefuelLevel = d.RefuelLevel;
        scheduledRefuel = d.scheduledRefuel;
    }
    
    public string Inspect(GameObject tab) {
        var s = "容量：" + ((m_FuelLevel / Capacity) * 100).ToString("00") + "% (" + m_FuelLevel.ToString("N") + "gal)";
		s += "\n加油已排程:" + scheduledRefuel;
        return s;
    }
    GameObject IFuelContainer.gameObject => gameObject;
    GameObject IJsonSaveable.gameObject => gameObject;
    GameObject IFunctionalObject.gameObject => gameObject;
    public void increment(float amount)
    {
        m_FuelLevel += amount;
    }

    public void decrement(float amount)
    {
        m_FuelLevel -= amount;
    }

    public void fuel_transfer_done() {
        if (PercentFull < RefuelLevel) ScheduleRefuel();
    }
    private void OnPlacement()
    {
    }

    private void OnConstructionComplete()
    {
        FunctionalObjectManager.Register(this);
    }

    private void OnDestroy()
    {
        if (Game.isQuitting) return;
        FunctionalObjectManager.UnRegister(this);
    }
    public void ScheduleRefuel()
    {
        // Stops a second truck from being ordered while one is already on its way.
        if (scheduledRefuel) return;
        Spawner.instance.RequestVehicle(
            ObjectPool.current.Fetch<Agent.FuelTruck>(
                "载具/油车",
                false,
                delegate(FuelTruck truck) {
		            truck.isDelivery = true;
		            truck.tank = this;
		            // The truck carries exactly the missing amount: Capacity 200000 with 50000
		            // left gives 150000 gallons, charged at 4.33 per gallon as -649500.
		            truck.FuelLevel = truck.requiredFuel = Capacity - m_FuelLevel;
		            double price = -truck.requiredFuel * 4.33;
                    Game.current._money.ChangeBalance(price, "飞机燃料");
                    Debug.Log("<b><color=green>燃料</color></b>需求" + truck.requiredFuel + "加仑 @ $4.33 =" + price);
                }
            ),
            20
        );
        scheduledRefuel = true;
    }
    public static IEnumerator Transfer(IFuelContainer source, IFuelContainer target, float desiredAmount, float rate = 20f)
    {
        Vector2 p1 = appposition(source.gameObject);
        Vector2 p2 = appposition(target.gameObject);
        Dictionary<LineRenderer, List<Vector2>> positions;
        var lines = Draw(p1, p2, out positions);
        var background = DrawLine(p1, p2);
        background.startWidth = 0.25f;
        background.endWidth = 0.25f;
        background.startColor = Color.green;
        background.endColor = Color.green;
        background.material = new Material(Shader.Find("Particles/Additive"));
        // Stops when desiredAmount reaches zero or the source runs dry. delta is capped by the
        // source level but not by the amount still wanted, so the last step can take desiredAmount
        // below zero and move up to one step more than asked.
        while (desiredAmount > 0 && source.FuelLevel > 0)
        {

            // At the default rate of 20 per game second, a 0.5 s game step moves 10 gallons.
            float delta = Mathf.Min(source.FuelLevel, GameTimer.secondsDelta * rate);
            desiredAmount = desiredAmount - delta;
            source.decrement(delta);
            target.increment(delta);
            Animate(p1, p2, lines, ref positions);
            yield return null;
        }

        foreach (LineRenderer line in lines)
        {
            Destroy(line.gameObject);
        }

        Destroy(background.gameObject);
        // Only a tank clears scheduledRefuel, so another delivery can be ordered once this one has
        // arrived.
        if (target is FuelTank)
        {
            var tank = (target as FuelTank);
            tank.scheduledRefuel = false;
        }
        // Lets a source tank check its level and order a refill if it has fallen below
        // RefuelLevel.
        source.fuel_transfer_done();
        target.fuel_transfer_done();
        yield return null;
    }

    /// <summary>
    /// Slides each dash toward p2 by Time.deltaTime per frame. Once a dash's end is within 0.1 of
    /// p2, the dash restarts at p1 with length 0.2.
    /// </summary>
    private static void Animate(Vector2 p1, Vector2 p2, List<LineRenderer> lines, ref Dictionary<LineRenderer, List<Vector2>> positions)
    {
        for (int i = 0; i < lines.Count; i++)
        {
            LineRenderer lr = lines[i];
            Vector2 c = positions[lr][0];
            Vector2 e = positions[lr][1];
            c = Vector2.MoveTowards(c, p2, Time.deltaTime);
            e = Vector2.MoveTowards(e, p2, Time.deltaTime);
            if (Vector2.Distance(e, p2) < 0.1f)
            {
                c = p1;
                e = Vector2.MoveTowards(c, p2, 0.2f);
            }
            lr.SetPosition(0, new Vector3(c.x, c.y, -0.01f));
            lr.SetPosition(1, new Vector3(e.x, e.y, -0.01f));
            positions[lr][0] = c;
            positions[lr][1] = e;
        }
    }

    /// <summary>
    /// Lays a dash of length 0.2 every 0.5 units from p1 toward p2: a distance of 3 gives 6 dashes
    /// starting at 0, 0.5, and so on up to 2.5.
    /// </summary>
    private static List<LineRenderer> Draw(Vector2 p1, Vector2 p2, out Dictionary<LineRenderer, List<Vector2>> positions)
    {
        positions = new Dictionary<LineRenderer, List<Vector2>>();
        var d = Vector2.Distance(p1, p2);
        const float resolution = 0.5f;
        int count = (int)(d / resolution);
        var l = new List<LineRenderer>();
        Vector2 a = p1;
        for (int i=0;i < count; i++)
        {
            Vector2 b = Vector2.MoveTowards(a, p2, 0.2f);
            l.Add(DrawLine(a, b));
            positions[l.Last()] = new List<Vector2>();
            positions[l.Last()].Add(a);
            positions[l.Last()].Add(b);
            a = Vector2.MoveTowards(a, p2, resolution);
        }
        return l;
    }

    private static LineRenderer DrawLine(Vector2 a, Vector2 b)
    {
        var go = new GameObject();
        var lr = go.AddComponent<LineRenderer>();
        lr.material = new Material(Shader.Find("Sprites/Default"));
        lr.sortingLayerName = "UI";
        lr.startWidth = 0.15f;
        lr.endWidth = 0.01f;
        lr.startColor = lr.endColor = Color.white;
        lr.numPositions = 2;
        lr.SetPosition(0, new Vector3(a.x, a.y, -0.01f));
        lr.SetPosition(1, new Vector3(b.x, b.y, -0.01f));
        return lr;
    }

    /// <summary>
    /// Uses the sprite bounds centre when the object has a SpriteRenderer, and otherwise its
    /// transform position.
    /// </summary>
    private static Vector2 appposition(GameObject go)
    {
        if (go.GetComponent<SpriteRenderer>() != null)
        {
            return (Vector2)go.GetComponent<SpriteRenderer>().bounds.center;
        }
        return (Vector2)go.transform.position;
    }
}
