/*
 * Removes something from the map for a construction project. The target is a placeable object, a
 * road node, or a single cell that is cleared, demolished or passed to c2 according to the tool
 * name. The agent walks to the target, waits for a time that depends on the target type, then
 * performs the removal, which may leave a trash bag or supply piles in hand, and finally drops
 * them nearby. OnDone unlocks the affected cells, refreshes the active tool's cached validation,
 * removes the task from its project and finishes the project when no tasks remain.
 */
using System.Collections;
using System;
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json;

[Serializable]
public class DismantleTask : ConstructionTask
{
    [JsonProperty]
    ConstructionProject project;

    // candidates
    [JsonProperty]
    PlaceableObject placeableObject;
    [JsonProperty]
    RoadNode roadNode;

    // The custom tool that generated this task.
    [JsonProperty]
    string behavior;

    [JsonProperty]
    TrashBag bag;

    [JsonProperty]
    List<SupplyPile> piles = new List<SupplyPile>();

    // Kept for OnDone, as dismantling clears the placeable or road node reference.
    [JsonProperty]
    Rect footprint;

    /// <summary>
    /// A task counts as a cell task when it holds neither a placeable nor a road node. That is true
    /// for the first constructor, and also after either object has been dismantled and its
    /// reference nulled.
    /// </summary>
    [JsonIgnore]
    public bool isCell { get { return !isPlaceable && !isRoadNode; } }
    [JsonIgnore]
    public bool isPlaceable { get { return placeableObject != null; } }
    [JsonIgnore]
    public bool isRoadNode { get { return roadNode != null; } }

    [JsonIgnore]
    public Rect rect => (placeableObject != null ? placeableObject.footprint : new Rect(roadNode.bottomLeft, roadNode.size));

    [JsonIgnore]
    Vector2 targetPosition => isCell ? position : rect.min;

    // Ctor for serialization
	[JsonConstructor]
	private DismantleTask() {}

    // Ctor for anything but placeables
    public DismantleTask(ConstructionProject project, Vector2 v, string toolName = "Clear")
    {
        // footprint keeps its default zero width here, which tells OnDone to unlock only this one
        // position.
        this.position = v;
        this.behavior = toolName;
        this.project = project;
    }

    // Ctor for placeables
    public DismantleTask(ConstructionProject project, PlaceableObject obj)
    {
        this.project = project;
        position = obj.transform.position;
        placeableObject = obj;
        // rect reads the placeableObject that was just assigned, so this line must stay after that
        // assignment.
        footprint = rect;
        // The object is marked pending deletion as soon as the task exists, before any agent
        // arrives.
        placeableObject.constructionState = PlaceableObject.ConstructionState.PendingDelete;
    }

    // Ctor for roadnodes
    public DismantleTask(ConstructionProject project, RoadNode rn)
    {
        this.project = project;
        position = rn.bottomLeft;
        roadNode = rn;
        footprint = rect;
    }

    public override bool isNotExpired() => true;
    public override bool ValidateAgent(Agent.BaseAgent agent) => true;

    public override void OnReserve() {}

    protected override void _Start()
    {
        actions.Add(() => agent.StartCoroutine(MoveToPosition()));
        actions.Add(() => agent.StartCoroutine(Dismantle()));
        actions.Add(() => agent.StartCoroutine(SetDownPile()));
        actions[curActionIndex].Invoke();
    }

    IEnumerator MoveToPosition()
    {
        while (!agent.mm.MoveTo(targetPosition))
        {
            agent.ShowThoughtBubble("卡住了！\n请开门");
            yield return Util.WaitForGameMinutes(5);
        }

        while (!agent.mm.isOnLocation)
            yield return null;

        // The target's terrain indicator is hidden on arrival, before the work wait starts.
        project.HideTerrainIndicator(targetPosition);
        MoveNext();
    }

    IEnumerator Dismantle()
    {
        AkSoundEngine.PostEvent("CON_OBJ_Small_Play", agent.gameObject);

        // Object references are checked before the tool name, so a placeable or road node is never
        // handled as a cell tool. The waits are: the placeable's constructionDuration in game
        // seconds, 180 game seconds for a road node, 2 game minutes for Clear, 1 for the second
        // named tool and 4 for any other name.
        if (isPlaceable)
        {
            yield return Util.WaitForGameSeconds(placeableObject.constructionDuration);
            DismantleObject();
        }

        else if (isRoadNode)
        {
            yield return Util.WaitForGameSeconds(180);
            DismantleRoadNode();
        }
        else if (behavior == "Clear")
        {
            yield return Util.WaitForGameMinutes(2);
            ClearCell();
        }
        else if (behavior == "拆除地铁")
        {
            yield return Util.WaitForGameMinutes(1);
            DemolishUnderground(position);
        }
        else
        {
            yield return Util.WaitForGameMinutes(4);
            DemolishCell(position);
        }

        AkSoundEngine.PostEvent("CON_OBJ_Small_Stop", agent.gameObject);
        
        MoveNext();
    }

    IEnumerator SetDownPile()
    {
        // A trash bag takes precedence over piles. Otherwise piles are dropped from last to first,
        // and each is removed from the list after its drop, so the list only holds piles not yet
        // set down.
        if (bag != null)
        {
            yield return agent.DropNearby(bag);
        }
        else
        {
            var i = piles.Count - 1;
            while (i >= 0)
            {
                var pile = piles[i];

                if (pile != null)
                {
                    yield return agent.DropNearby(pile);
                    piles.Remove(pile);
                }

                i--;
            }
        }
        
        MoveNext();
    }

    public override void OnDone()
    {
        base.OnDone();
        Game.current.Map().SetModified();
        if (footprint.width > 0)
        {
            // Placeables and road nodes unlock every cell of their footprint; plain cells unlock
            // only the one position. The active tool recaches validation for those cells because
            // they may now be free to build on. A dismantle project locked nothing, so its task
            // unlocks nothing.
            if (!project.isDismantle)
                Game.current.Map().Unlock(Util.RectToVector2(footprint));
            if(Game.current.Map().activeTool != null)
            {
                foreach (Vector2 path in Util.RectToVector2(footprint))
                {
                    Game.current.Map().activeTool.CacheStaticValidatePosition(path);
                }
            }
        }
        else
        {
            Game.current.Map().Unlock(position);
            if (Game.current.Map().activeTool != null)
            {
                Game.current.Map().activeTool.CacheStaticValidatePosition(position);
            }
        }
        // The task removes itself before the count check, so only the last task of the project to
        // finish calls OnFinished.
        project.tasks.Remove(this);
        if (project.tasks.Count == 0)
        {
            project.OnFinished();
        }
    }

    void DismantleObject()
    {
        // Foliage yields one pooled trash bag carried by the agent instead of supplies.
        if (placeableObject.ContainsProperty(PlaceableObject.GroupType.Foilage))
        {
            Debug.Log($"已拆除{placeableObject.name}, creating trash");
            ObjectPool.current.Dispose(placeableObject.gameObject);
            bag = ObjectPool.current.Fetch<TrashBag>("无可放置位/垃圾袋");
            agent.GrabObject(bag.prefab);
            placeableObject = null;
        }
        else
        {
            Debug.Log($"已拆除{placeableObject.name}, producing supplies");
            if (placeableObject.constructionType == PlaceableObject.ConstructionType.Piecewise)
            {
                // Each material set is split into stacks of at most maxStackSize. For example,
                // quantity 25 with stack size 10 gives piles of 10, 10 and 5.
                foreach (var set in placeableObject.RequiredConstructionMaterials)
                {
                    var n = set.Quantity;
                    while (n > 0)
                    {
                        var c = Mathf.Min(set.Material.maxStackSize, n);
                        piles.Add(Game.current.supplies.Create(c, set.Material, agent.transform.position));
                        n -= set.Material.maxStackSize;
                    }
                }
            }
            else
            {
                // Placeables that are not piecewise come back as one pile created from the object
                // itself.
                piles.Add(Game.current.supplies.Create(placeableObject, agent.transform.position));
            }

            foreach(var pile in piles)
            {
                agent.GrabObject(pile.prefab);
            }

            // The object is disposed only after the piles are created, because creating them reads
            // the object.
            ObjectPool.current.Dispose(placeableObject.gameObject);
            placeableObject = null;
        }
    }

    void DismantleRoadNode()
    {
        // Every tile the road covers is demolished like a plain cell, so each one gets the 0.8
        // speed buff.
        foreach (var pos in roadNode.CoveredGameTiles())
            DemolishCell(pos);

        if (roadNode != null && !roadNode.hidden)
            roadNode.delete(false);
        var material = ConstructionMaterial.Find("Asphalt");

        // Taxiways and roads return different fixed part counts of asphalt, split into stacks in
        // the same way as piecewise placeables.
        var n = roadNode.isTaxi ? TerrainTools.TerrainTool.N_TAXIWAY_PARTS : TerrainTools.TerrainTool.N_ROAD_PARTS;
        while (n > 0)
        {
            var c = Mathf.Min(material.maxStackSize, n);
            piles.Add(Game.current.supplies.Create(c, material, agent.transform.position));
            n -= material.maxStackSize;
        }

        foreach (var pile in piles)
        {
            agent.GrabObject(pile.prefab);
        }

        // Clearing the reference makes isCell true from here on, which moves targetPosition to
        // position.
        roadNode = null;
    }

    /// <summary>
    /// Removes the Floor1 tile and sets Indoors on the cell, then leaves concrete on Floor2, either
    /// by renaming an existing Floor2 tile or by creating a finished one. The exception is a cell
    /// where the removed Floor1 tile was a Fence and Floor2 is empty: it gets no new concrete.
    /// </summary>
    void ClearCell()
    {
        bool wasFenced = false;

        GameMap m = Game.current.Map();
        GameTile tile;
        if ((tile = m.layers[(int)GameLayer.Floor1].GetTileAt(position)) != null)
        {
            m.Set(position, Cell.Property.Indoors, true);
            tile.Remove();
            tile.ReloadNeighbors();
            wasFenced = tile.name == "Fence";
        }

        if ((tile = m.layers[(int)GameLayer.Floor2].GetTileAt(position)) != null)
        {
            tile.name = "Concrete";
            tile.Reload();
        }
        else if (!wasFenced)
        {
            GameTile gameTile = GameTile.Create(position, Color.white);
            gameTile.name = "Concrete";
            gameTile.SetState(GameTile.State.Finished);
            m.layers[(int)GameLayer.Floor2].AddTile(gameTile);

            gameTile.Reload();
            gameTile.ReloadNeighbors();
        }

        // Cleared cells get speed buff 1, whereas demolished cells get 0.8. Both set Walkable to
        // 0.
        m.Set(position, Cell.Property.buffSpeed, 1);
        m.Set(position, Cell.Property.Walkable, 0);
    }

    void DemolishCell(Vector2 position)
    {
        // Tiles are collected from Floor0, Floor2 and Floor1 first, and only then removed, each
        // one reloading its neighbours.
        var tiles = new List<GameTile>();
        GameTile tile;
        GameMap m = Game.current.Map();
        if ((tile = m.layers[(int)GameLayer.Floor0].GetTileAt(position)) != null) tiles.Add(tile);
        if ((tile = m.layers[(int)GameLayer.Floor2].GetTileAt(position)) != null) tiles.Add(tile);
        if ((tile = m.layers[(int)GameLayer.Floor1].GetTileAt(position)) != null) tiles.Add(tile);

        foreach (GameTile t in tiles)
        {
            t.Remove();
            t.ReloadNeighbors();
        }

        m.Set(position, Cell.Property.buffSpeed, 0.8f);
        m.Set(position, Cell.Property.Walkable, 0);
    }

    void DemolishUnderground(Vector2 position)
    {
        Game.current.c2.RemoveVector(position);
    }
}
