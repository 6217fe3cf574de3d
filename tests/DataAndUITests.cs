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

public class UITests
{
    [Fact]
    public void ChoosingAnObjectHandsTheMouseToPlacementAndDeselectingGivesTheDefaultsBack()
    {
        var game = Start.NewGame();
        var objects = UIButtons.instance.objectsModal.GetComponent<UIModal_Objects>();
        objects.ShowModal();
        EngineLoop.RunFrame();
        objects.ButtonOnClick("Placeable/Toilet");
        Assert.True(game.ui.GetComponent<ObjectPlacementMouseController>().enabled);
        Assert.False(game.ui.GetComponent<UISelectableObject>().enabled);

        UIModal.SetSelectedButton(null);
        Assert.False(game.ui.GetComponent<ObjectPlacementMouseController>().enabled);
        Assert.True(game.ui.GetComponent<UISelectableObject>().enabled);
    }

    [Fact]
    public void TheInstantBuildSwitchReachesTheGame()
    {
        var game = Start.NewGame();
        game.globalGameSettings.InstantBuild.isOn = !game.bInstantBuild;
        Assert.Equal(game.globalGameSettings.InstantBuild.isOn, game.bInstantBuild);
    }
}
