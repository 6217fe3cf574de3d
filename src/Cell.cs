using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One tile of the map as agents and pathfinders see it. Properties are read as raw values in the
/// manner of a cost grid: 0 means the cell has the property (walkable, driveable, indoors...), 1
/// that it has not; buffSpeed holds the cell's walking speed factor. Objects and queues add cost to
/// walking and driving through a cell without closing it (GameMap.ChangeCost).
/// </summary>
public class Cell
{
    public enum Property
    {
        Walkable,
        Driveable,
        Indoors,
        Wall,
        Door,
        Conveyer,
        Immutable,
        PendingConstruction,
        PendingUndergroundConstruction,
        Secure,
        NonSecure,
        Walkable_SecurityZoneCost,
        buffSpeed,
    }

    /// <summary>
    /// Extra steps a flow field counts for each cell of a Security zone under the
    /// "securityzonecost" modifier, so that routes only cross security when they must.
    /// </summary>
    public static int SECURITY_ZONE_COST = 10;

    public int x;
    public int y;
    /// <summary>
    /// Scratch value of the flow-field flood: steps to the nearest destination, or
    /// IntegrationFieldGenerator.integrationResetValue when not reached.
    /// </summary>
    public int integrationValue = IntegrationFieldGenerator.integrationResetValue;
    public bool areaTile;
    public bool _walkway;
    public bool _walkwayEntree;

    public int capacity = 1;
    public List<SupplyPile> supplyPiles = new List<SupplyPile>();
    public List<TrashBag> trashBags = new List<TrashBag>();
    public Dumpster dumpster;
    public StorageShelf supplyShelf;

    private GameMap map;
    private float[] values = new float[System.Enum.GetValues(typeof(Property)).Length];
    private float walkCost, driveCost;

    public Cell(GameMap map, int x, int y)
    {
        this.map = map;
        this.x = x;
        this.y = y;
        // A new cell is open ground: walkable grass, outdoors, no road.
        for (int i = 0; i < values.Length; i++)
        {
            values[i] = 1f;
        }
        values[(int)Property.Walkable] = 0f;
        values[(int)Property.buffSpeed] = 1f;
    }

    public static Cell At(Vector2 position)
    {
        return Game.current.Map().GetCell(position);
    }

    public Vector2 position()
    {
        return new Vector2(x, y);
    }

    public float GetPropertyRaw(Property property)
    {
        switch (property)
        {
            case Property.Wall:
                return map.layers[GameMapLayer.WALLS].GetTileAt(x, y) != null ? 0f : 1f;
            case Property.Conveyer:
                float[][] conveyors = Game.current.c2.data;
                return y < conveyors.Length && x < conveyors[y].Length ? conveyors[y][x] : 1f;
            case Property.Immutable:
                RoadNode road = map.roadNodes[y][x];
                return road != null && road.immutable ? 0f : 1f;
            case Property.Secure:
                return map.IsSecure(position()) ? 0f : 1f;
            case Property.NonSecure:
                return map.IsSecure(position()) ? 1f : 0f;
            case Property.Walkable_SecurityZoneCost:
                return GetPropertyRaw(Property.Walkable) == 0f ? (special_cost("securityzonecost") - 1) / (float)SECURITY_ZONE_COST : 1f;
            default:
                return values[(int)property];
        }
    }

    public bool GetProperty(Property property)
    {
        return GetPropertyRaw(property) == 0f;
    }

    /// <summary>
    /// The modifier only changes costs (see special_cost), not whether the cell has the property.
    /// </summary>
    public bool IsProperty(Property property, string modifier = null)
    {
        return GetProperty(property);
    }

    /// <summary>
    /// Returns true when the value changed.
    /// </summary>
    public bool SetPropertyRaw(Property property, float value)
    {
        if (values[(int)property] == value) return false;
        values[(int)property] = value;
        return true;
    }

    public void ChangeCost(Property property, int delta)
    {
        if (property == Property.Driveable) driveCost += delta;
        else walkCost += delta;
    }

    /// <summary>
    /// The cost objects and queues have added to moving through this cell.
    /// </summary>
    public float AddedCost(Property property)
    {
        if (property == Property.Driveable) return Mathf.Max(0f, driveCost);
        if (property == Property.Walkable) return Mathf.Max(0f, walkCost);
        return 0f;
    }

    /// <summary>
    /// The cost of stepping into this cell in a flow field: 1, plus what objects and queues add,
    /// plus SECURITY_ZONE_COST inside a Security zone with the "securityzonecost" modifier.
    /// </summary>
    public int special_cost(string modifier)
    {
        int cost = 1 + (int)AddedCost(Property.Walkable);
        if (modifier == "securityzonecost")
        {
            Zone zone = map.zonedTiles[x][y];
            if (zone != null && zone.type == Zone.ZoneType.Security) cost += SECURITY_ZONE_COST;
        }
        return cost;
    }

    public bool walkable { get { return GetProperty(Property.Walkable); } }
    public bool secureArea { get { return map.IsSecure(position()); } }
    public float buffSpeed { get { return values[(int)Property.buffSpeed]; } }
    public int availableCapacity { get { return capacity - supplyPiles.Count - trashBags.Count; } }

    /// <summary>
    /// The four neighbours on the map, or all eight with diagonals.
    /// </summary>
    public List<Cell> neighbors(bool diagonals)
    {
        List<Cell> result = new List<Cell>(diagonals ? 8 : 4);
        for (int dx = -1; dx <= 1; dx++)
        {
            for (int dy = -1; dy <= 1; dy++)
            {
                if ((dx == 0 && dy == 0) || (!diagonals && dx != 0 && dy != 0)) continue;
                Cell c = map.GetCell(x + dx, y + dy);
                if (c != null) result.Add(c);
            }
        }
        return result;
    }

    public override string ToString()
    {
        return "Cell " + position();
    }
}
