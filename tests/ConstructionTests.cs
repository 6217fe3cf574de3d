/*
 * Drives construction through the same calls the game's input controllers make, then steps the
 * engine loop and checks the map, money, project list and supply piles. DrawAsPlayer replays a
 * terrain-tool drag and RunUntil advances frames until a condition holds, so most tests draw, wait
 * for trucks and workmen, then assert on the result. Building tests start from
 * Start.CleanSlateWithWorkmen, while the zone and wall tests use Start.NewGame because they only
 * paint and validate.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Terrain tools, zones, objects and roads as the player draws them, built by workmen from supplies
/// a truck brings. Building runs in a clean-slate game (chosen in the game's new-game dialog),
/// where the player's work is the only work: in the default game the starting gate's own
/// construction keeps the three workmen busy for about half a game day first.
/// </summary>
public class ConstructionTests
{

    /// <summary>Runs frames, ten at a time, until done or out of frames.</summary>
    internal static bool RunUntil(Func<bool> done, int maxFrames = 1500)
    {
        // Frames advance in batches of ten, so a condition can become true up to nine frames
        // before it is seen; with maxFrames 200 the loop runs at most 20 batches. done is checked
        // once more after the loop, so the result reflects the state after the last batch even
        // when the budget ran out.
        for (int frames = 0; frames < maxFrames && !done(); frames += 10) EngineLoop.RunFrames(10);
        return done();
    }

    /// <summary>What TerrainToolMouse does for a drag from (x, y) of the given size and its release.</summary>
    internal static bool DrawAsPlayer(GameMap map, string toolName, int x, int y, int width, int height, out TerrainTools.TerrainTool tool)
    {
        tool = map.GetTerrainTool(toolName);
        // The tool becomes the map's draw object before it is sized and positioned, in the same
        // order the mouse handler uses.
        map.SetDrawObject(tool);
        tool.SetSize(width, height);
        tool.SetPosition(x, y);
        PlacementValidator unused;
        // On a failed validation nothing is committed, but the out tool is already set so the
        // caller can still inspect it.
        if (!tool.ValidatePlacement(out unused)) return false;
        tool.OnValidPlacement();
        // Passes false here, whereas the wall test calls Draw(true) directly and then treats the
        // drawn cells as indoors at once, without waiting for workmen.
        tool.Draw(false);
        return true;
    }

    [Fact]
    public void DrawnFoundationIsSuppliedByTruckAndBuiltByWorkmen()
    {
        var game = Start.CleanSlateWithWorkmen();
        var map = game.Map();
        double balance = game._money.current_balance;

        TerrainTools.TerrainTool foundation;
        // A 5 by 5 drag at (8, 4) covers x 8 to 12 and y 4 to 8, so (10, 6) is its centre and (8,
        // 4) and (12, 8) are the opposite corners checked once it is built.
        Assert.True(DrawAsPlayer(map, "Foundation", 8, 4, 5, 5, out foundation));
        var project = foundation.project;
        Assert.Contains(project, game.ConstructionProjects);
        // The cost is charged at draw time: ExpectedCost is negative and is added to the balance.
        Assert.Equal(balance + foundation.ExpectedCost(), game._money.current_balance);
        Assert.True(foundation.ExpectedCost() < 0);
        Assert.True(map.IsProperty(Cell.Property.PendingConstruction, new Vector2(10, 6)));
        Assert.Equal(project.SupplyPiles, game.supplies.pendingDelivery);
        // 25 units is one per cell of the 5 by 5 footprint.
        Assert.Equal(25, project.SupplyPiles.Sum(p => p.quantity));

        // Once a truck exists, the piles have left pendingDelivery.
        Assert.True(RunUntil(() => UnityEngine.Object.FindObjectsOfType<Agent.SupplyTruck>().Length > 0, 200));
        Assert.Empty(game.supplies.pendingDelivery);
        Assert.True(RunUntil(() => project.SupplyPiles.All(p => p.isActiveAndEnabled && ((IStorageMember)p).isParked)));
        // Parked supplies alone do not build anything; the cells become walls only after the
        // workmen finish.
        Assert.False(map.IsProperty(Cell.Property.Wall, new Vector2(8, 4)));

        // Finishing drops the project from the game's list, walls the footprint's edge and leaves
        // the centre indoors, walkable and no longer pending.
        Assert.True(RunUntil(() => project.isFinished));
        Assert.DoesNotContain(project, game.ConstructionProjects);
        Assert.True(map.IsProperty(Cell.Property.Wall, new Vector2(8, 4)));
        Assert.True(map.IsProperty(Cell.Property.Wall, new Vector2(12, 8)));
        Assert.True(map.IsProperty(Cell.Property.Indoors, new Vector2(10, 6)));
        Assert.True(map.IsWalkable(10, 6));
        Assert.False(map.IsProperty(Cell.Property.PendingConstruction, new Vector2(10, 6)));
    }

    [Fact]
    public void ClearTakesAnObjectAwayAndLeavesItAsASupplyPile()
    {
        var game = Start.CleanSlateWithWorkmen();
        var map = game.Map();
        var bench = Util.AddObjectProcedurally("Placeable/Bench", new Vector3(20, 20), PlaceableObject.Orientation.Front).GetComponent<PlaceableObject>();
        Assert.Same(bench, map.FindObjectAt(new Vector2(20, 20)));

        TerrainTools.TerrainTool clear;
        // The 6 by 3 drag at (17, 19) covers x 17 to 22 and y 19 to 21, enclosing the bench's
        // cells on row 20.
        Assert.True(DrawAsPlayer(map, "Clear", 17, 19, 6, 3, out clear));
        // The bench is marked for removal as soon as the drag is drawn, before any workman
        // arrives.
        Assert.Equal(PlaceableObject.ConstructionState.PendingDelete, bench.constructionState);

        // Unity's overloaded == reports a destroyed object as null, so this waits for the bench to
        // be destroyed.
        Assert.True(RunUntil(() => bench == null));
        Assert.Null(map.FindObjectAt(new Vector2(20, 20)));
        Assert.True(RunUntil(() => clear.project.isFinished, 300));
        // The tool still in hand sees every cell of the bench free again, not just its first.
        Assert.Empty(clear.getUniqueErrors(new[] { new Vector2(20, 20), new Vector2(21, 20), new Vector2(22, 20) }.ToList()));
        // Single also asserts that exactly one pile exists, named after the removed object.
        var pile = UnityEngine.Object.FindObjectsOfType<SupplyPile>().Single();
        Assert.Equal("Bench", pile.name);
        Assert.True(pile.isAvailable);
    }

    [Fact]
    public void DemolishTakesUpARoadAndRefundsItsAsphalt()
    {
        var game = Start.CleanSlateWithWorkmen();
        var map = game.Map();
        var road = RoadNode.Create("1way-road", new Vector2(20, 20), false, Vector2.down);
        EngineLoop.RunFrames(1);

        TerrainTools.TerrainTool demolish;
        // The 2 by 2 drag at (20, 20) covers (21, 21), the cell where the road lookup is later
        // checked.
        Assert.True(DrawAsPlayer(map, "Demolish", 20, 20, 2, 2, out demolish));
        Assert.Contains(road, ((TerrainTools.Demolish)demolish).roadNodes);

        Assert.True(RunUntil(() => demolish.project.isFinished));
        Assert.Null(RoadNode.At(new Vector2(21, 21)));
        var asphalt = UnityEngine.Object.FindObjectsOfType<SupplyPile>().Single();
        Assert.Equal("Asphalt", asphalt.material.name);
        // The refund is exactly N_ROAD_PARTS units of asphalt.
        Assert.Equal(TerrainTools.TerrainTool.N_ROAD_PARTS, asphalt.quantity);
        Assert.True(asphalt.isAvailable);
    }

    [Fact]
    public void PaintedZonesMergeFollowTheirRulesAndAreErased()
    {
        var map = Start.NewGame().Map();
        TerrainTools.TerrainTool tool;
        Assert.True(DrawAsPlayer(map, "Cafe", 100, 60, 2, 4, out tool));
        // Drags spanning x 100 to 101 and 102 to 103 over y 60 to 63 merge into one 16-cell zone,
        // so the far corner (103, 63) maps to the same zone object.
        Assert.True(DrawAsPlayer(map, "Cafe", 102, 60, 2, 4, out tool));
        var cafe = map.zonedTiles[100][60];
        Assert.Equal(Zone.ZoneType.Cafe, cafe.type);
        Assert.Equal(16, cafe.coordinates.Count);
        Assert.Same(cafe, map.zonedTiles[103][63]);

        // This 1-wide cafe is not adjacent to the first and stays a separate zone.
        Assert.True(DrawAsPlayer(map, "Cafe", 130, 60, 1, 4, out tool));
        var narrowCafe = map.zonedTiles[130][60];
        Assert.True(DrawAsPlayer(map, "Security", 110, 60, 4, 4, out tool));
        var security = map.zonedTiles[111][61];
        Assert.True(RunUntil(() => cafe.MeetsRequirements(), 600));
        // Requirements are evaluated over frames; the test waits for both rectangles to be
        // computed and then 30 more frames, so the failures below are not just unfinished
        // evaluation.
        Assert.True(RunUntil(() => narrowCafe.cachedMaxRect.width > 0 && security.cachedMaxRect.width > 0, 600));
        EngineLoop.RunFrames(30);
        Assert.False(narrowCafe.MeetsRequirements());
        Assert.False(security.MeetsRequirements());

        PlacementValidator validator;
        var deliveries = map.GetTerrainTool("Deliveries");
        deliveries.SetSize(4, 4);
        deliveries.SetPosition(120, 60);
        // Validation runs without drawing; the expected error text must match exactly.
        Assert.False(deliveries.ValidatePlacement(out validator));
        Assert.Contains("无法制作超过1 of Deliveries区域。", validator.errors);

        // The "None" tool over x 100 to 103 erases the merged cafe while the separate cafe at x
        // 130 survives.
        Assert.True(DrawAsPlayer(map, "None", 100, 60, 4, 4, out tool));
        Assert.DoesNotContain(cafe, map.zones);
        Assert.Null(map.zonedTiles[101][61]);
        Assert.Same(narrowCafe, map.zonedTiles[130][63]);
    }

    [Fact]
    public void PlacedObjectIsRotatedBuiltAndDismantled()
    {
        var game = Start.CleanSlateWithWorkmen();
        var map = game.Map();
        var controller = game.ui.GetComponent<ObjectPlacementMouseController>();
        game.ui.EnableExclusive<ObjectPlacementMouseController>();
        controller.SetActiveObject("Placeable/Dumpster");
        // SetActiveObject creates a Planned object; Single asserts there is exactly one.
        var dumpster = UnityEngine.Object.FindObjectsOfType<PlaceableObject>().Single(p => p.constructionState == PlaceableObject.ConstructionState.Planned);

        // What the controller's Update does when the mouse stops over the garbage zone, R is
        // pressed and the button is clicked.
        dumpster.transform.position = new Vector3(2, 36);
        Assert.Equal(new Vector2(2, 1), dumpster.GetRect().size);
        dumpster.Rotate();
        Assert.Equal(PlaceableObject.Orientation.Left, dumpster.facing);
        // Rotating to Left swaps the 2 by 1 footprint to 1 by 2.
        Assert.Equal(new Vector2(1, 2), dumpster.GetRect().size);
        Assert.True(dumpster.ValidatePlacement());
        double balance = game._money.current_balance;
        // commitable is set before OnValidPlacement, then the project is registered by hand.
        dumpster.GetComponent<Prefab>().commitable = true;
        dumpster.OnValidPlacement();
        game.ConstructionProjects.Add(new ConstructionProject(dumpster));
        Assert.Equal(balance + dumpster.CreatePrice, game._money.current_balance);

        var cells = dumpster.footprintV2.ToList();
        // Two cells matches the rotated 1 by 2 footprint.
        Assert.Equal(2, cells.Count);
        Assert.All(cells, c => Assert.True(game.Map().IsProperty(Cell.Property.PendingConstruction, c)));
        Assert.All(cells, c => Assert.Same(dumpster, map.FindObjectAt(c)));

        Assert.True(RunUntil(() => dumpster.constructionState == PlaceableObject.ConstructionState.Finished));
        Assert.All(cells, c => Assert.False(game.Map().IsProperty(Cell.Property.PendingConstruction, c)));

        // The inspect panel's destroy button starts dismantling; the object is destroyed and its
        // supplies return as an available Dumpster pile.
        dumpster.Btn_Inspect_Destroy();
        Assert.True(RunUntil(() => dumpster == null));
        Assert.All(cells, c => Assert.Null(map.FindObjectAt(c)));
        Assert.True(RunUntil(() => UnityEngine.Object.FindObjectsOfType<SupplyPile>().Any(p => p.name == "Dumpster" && p.isAvailable), 300));
    }

    [Fact]
    public void DrawnTaxiwayAndRoadAreBuiltIntoTheRoadGraph()
    {
        var game = Start.CleanSlateWithWorkmen();
        var controller = game.ui.GetComponent<RoadPlacementController>();
        // Only these two components are enabled; EnableDefault at the end restores the normal UI.
        game.ui.EnableSpecific(typeof(PlacementIndicator), typeof(RoadPlacementController));
        double balance = game._money.current_balance;

        // What RoadPlacementController.CreateShit does for each tile of a valid drag.
        var projects = new[] { ("taxi", new Vector2(40, 40)), ("1way-road", new Vector2(20, 20)) }.Select(t =>
        {
            controller.SetType(t.Item1);
            var node = RoadNode.Create(t.Item1, t.Item2, false, Vector2.down);
            // The node starts disabled and hidden and becomes visible only when its project
            // finishes.
            node.enabled = false;
            node.hidden = true;
            RoadNodeBitmask.SetSprites(node, 1);
            var project = new ConstructionProject(node);
            game.ConstructionProjects.Add(project);
            return project;
        }).ToList();
        // Both nodes are charged at creation, not on completion.
        Assert.Equal(balance + RoadNode.cost("taxi") + RoadNode.cost("1way-road"), game._money.current_balance);
        // The taxi node at (40, 40) reserves cells as far as (45, 45).
        Assert.True(game.Map().IsProperty(Cell.Property.PendingConstruction, new Vector2(45, 45)));

        var taxiway = projects[0].roadNode;
        var road = projects[1].roadNode;
        Assert.True(RunUntil(() => projects.All(p => p.isFinished)));
        Assert.True(taxiway.enabled && !taxiway.hidden && taxiway.isTaxi);
        Assert.True(road.enabled && !road.hidden && road.isOneWay);
        // The finished taxiway has a graph Node.
        Assert.NotNull(taxiway.Node);
        Assert.Same(road, RoadNode.At(new Vector2(21, 21)));
        Assert.False(game.Map().IsProperty(Cell.Property.PendingConstruction, new Vector2(45, 45)));
        game.ui.EnableDefault();
    }

    [Fact]
    public void WallsNeedIndoorsAndMayNotCrossAnObject()
    {
        var map = Start.NewGame().Map();
        var foundation = map.GetTerrainTool("Foundation");
        foundation.SetSize(8, 6);
        foundation.SetPosition(120, 60);
        // Drawn immediately with Draw(true), the 8 by 6 foundation at (120, 60) makes x 120 to 127
        // and y 60 to 65 indoors without waiting for workmen.
        foundation.Draw(true);

        PlacementValidator unused;
        var wall = map.GetTerrainTool("Wall");
        wall.SetSize(1, 4);
        wall.SetPosition(100, 61);
        Assert.False(wall.ValidatePlacement(out unused));
        Assert.Contains("Cannot be outdoors", wall.getUniqueErrors(wall.GetSelectionVectors()));
        // x 122 over y 61 to 64 lies inside the foundation.
        wall.SetPosition(122, 61);
        Assert.True(wall.ValidatePlacement(out unused));

        // The bench at (121, 63) spans several cells on row 63 and so crosses the wall's column at
        // x 122.
        Util.AddObjectProcedurally("Placeable/Bench", new Vector3(121, 63), PlaceableObject.Orientation.Front);
        Assert.False(wall.ValidatePlacement(out unused));
        Assert.Contains("Blocked by object", wall.getUniqueErrors(wall.GetSelectionVectors()));
    }
}
