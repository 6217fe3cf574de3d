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
        foundation.Draw(true);

        Assert.False(map.IsWalkable(120, 60));
        Assert.True(map.IsProperty(Cell.Property.Wall, new Vector2(120, 60)));
        Assert.True(map.IsProperty(Cell.Property.Indoors, new Vector2(122, 62)));
        Assert.True(map.IsWalkable(122, 62));
    }

    [Fact]
    public void PathfindersGoRoundAWall()
    {
        var map = Start.NewGame().Map();
        for (int y = 90; y < 110; y++) map.Set(new Vector2(140, y), Cell.Property.Walkable, false);

        List<Vector2> path = null;
        map.pathfinder.find(ref path, Cell.Property.Walkable, new Vector2(137, 100), new Vector2(143, 100), false, false);
        Assert.NotNull(path);
        Assert.Equal(new Vector2(143, 100), path[path.Count - 1]);
        Assert.DoesNotContain(path, p => p.x == 140 && p.y >= 90 && p.y < 110);
        Assert.Contains(path, p => p.x == 140);
    }
}
