/*
 * Checks the map's cell grid on a fresh game. The foundation tool turns a rectangle into walled
 * indoor floor. Agent movement, the grid pathfinder and the flow-field pathfinder are each shown
 * to route around cells made unwalkable with Map.Set. The flow field is computed off the main
 * thread, so that test polls frames until the result appears under its zone key.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

public class MapTests
{
    [Fact]
    public void FoundationWallsTheBorderAndPutsTheInsideIndoors()
    {
        var map = Start.NewGame().Map();
        Assert.True(map.IsWalkable(120, 60));
        Assert.False(map.IsProperty(Cell.Property.Indoors, new Vector2(122, 62)));

        var foundation = map.GetTerrainTool("Foundation");
        foundation.SetPosition(120, 60);
        foundation.SetSize(8, 6);
        // The 8 by 6 rectangle has its corner at 120,60, which becomes wall; 122,62, two cells in
        // from both edges, becomes indoor and stays walkable.
        foundation.Draw(true);

        Assert.False(map.IsWalkable(120, 60));
        Assert.True(map.IsProperty(Cell.Property.Wall, new Vector2(120, 60)));
        Assert.True(map.IsProperty(Cell.Property.Indoors, new Vector2(122, 62)));
        Assert.True(map.IsWalkable(122, 62));
    }

    [Fact]
    public void AWalkPastACornerNeverTurnsBack()
    {
        var map = Start.NewGame().Map();
        // Two blocked cells beside the end of a diagonal walk.
        map.Set(new Vector2(69, 48), Cell.Property.Walkable, false);
        map.Set(new Vector2(68, 47), Cell.Property.Walkable, false);
        var pax = ObjectPool.current.Fetch<Agent.Passenger>("Staff/Passenger", true, a => {
            a.transform.position = new Vector3(60.5f, 40.5f);
            a.initialState = Agent.BaseAgent.State.None;
        }).GetComponent<Agent.Passenger>();

        Assert.True(pax.mm.MoveTo(new Vector2(70.5f, 50.5f)));
        var w = pax.mm.waypoints;
        // Fails on any back-and-forth, meaning a waypoint equal to the one two before with a
        // different one between; i + 2 < Count keeps the index in range.
        for (int i = 0; i + 2 < w.Count; i++)
            Assert.False(w[i] == w[i + 2] && w[i] != w[i + 1], "walks back at waypoint " + i);
    }

    [Fact]
    public void PathfindersGoRoundAWall()
    {
        var map = Start.NewGame().Map();
        for (int y = 90; y < 110; y++) map.Set(new Vector2(140, y), Cell.Property.Walkable, false);

        List<Vector2> path = null;
        // Start and goal sit three cells either side of the 20-cell wall at x = 140, y 90 to 109.
        map.pathfinder.find(ref path, Cell.Property.Walkable, new Vector2(137, 100), new Vector2(143, 100), false, false);
        Assert.NotNull(path);
        Assert.Equal(new Vector2(143, 100), path[path.Count - 1]);
        Assert.DoesNotContain(path, p => p.x == 140 && p.y >= 90 && p.y < 110);
        // Together with the previous assert, this means the path crosses x = 140 only beyond the
        // wall's ends.
        Assert.Contains(path, p => p.x == 140);
    }

    [Fact]
    public void FlowFieldLeadsRoundAWall()
    {
        var map = Start.NewGame().Map();
        for (int y = 90; y < 110; y++) map.Set(new Vector2(140, y), Cell.Property.Walkable, false);

        // Zone key 77 is the id the result is stored under; the loop below polls up to 2000 frames
        // with 5 ms sleeps, about ten seconds, for it.
        map.pathfinderFlow.FindPath(new List<Cell> { map.GetCell(143, 100) }, 77, null, "test");
        // The field is worked out on a background thread and handed over by the map's Update.
        for (int i = 0; i < 2000 && !map.pathfinderFlow.storedFlowFieldsPerZone.ContainsKey(77); i++) {
            EngineLoop.RunFrame();
            System.Threading.Thread.Sleep(5);
        }
        var field = map.pathfinderFlow.storedFlowFieldsPerZone[77];

        // Each code points at the neighbour with the lowest integration: 1 up, 2 down, 3 right,
        // 4 up right, 5 down right, 6 left, 7 up left, 8 down left.
        var steps = new Dictionary<int, Vector2> {
            { 1, new Vector2(0, 1) }, { 2, new Vector2(0, -1) }, { 3, new Vector2(1, 0) }, { 4, new Vector2(1, 1) },
            { 5, new Vector2(1, -1) }, { 6, new Vector2(-1, 0) }, { 7, new Vector2(-1, 1) }, { 8, new Vector2(-1, -1) } };
        var at = new Vector2(137, 100);
        for (int i = 0; i < 200 && at != new Vector2(143, 100); i++) {
            // Get takes row then column, so y comes first.
            at += steps[field.Get((int)at.y, (int)at.x)];
            Assert.True(map.IsWalkable(at));
        }
        Assert.Equal(new Vector2(143, 100), at);
    }
}
