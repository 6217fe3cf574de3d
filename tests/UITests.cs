using UnityEngine;
using Xunit;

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
