using System.Linq;
using UnityEngine;
using Xunit;

public class DataTests
{
    [Fact]
    public void ANewGameLoadsItsDefinitions()
    {
        var game = Start.NewGame();
        Assert.True(game.airlines.Count >= 2);
        Assert.NotNull(game.foodManager.Find("咖啡"));
        foreach (var name in new[] { "Foundation", "Floor01", "Wall", "Fence", "Clear", "Demolish", "Road", "Taxiway",
                                     "Deliveries", "Garbage", "Dropoffs", "Pickups", "Ticketing", "Restroom", "Security",
                                     "BaggageClaim", "Cafe", "Office", "Kitchen" })
            Assert.NotNull(game.Map().GetTerrainTool(name));
        Assert.True(game.Map().TechTreeLevels.Count >= 8);
        Assert.IsType<TerrainTools.Clear>(game.Map().GetTerrainTool("Clear"));
    }
}
