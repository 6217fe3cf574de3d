using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>Faults seen when the game's jobs were run from its start.</summary>
public class FaultTests
{
    [Fact]
    public void ASupplyTruckOnTheRoadIsLoadedOnItsWay()
    {
        var game = Start.NewGame();
        EngineLoop.RunFrames(300);
        var truck = Object.FindObjectsOfType<Agent.SupplyTruck>().Single();
        Vector3 position = truck.transform.position;
        int guid = truck.GetComponent<Prefab>().guid;
        Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "saves-" + System.Guid.NewGuid());
        string path = Path.Combine(Directory.CreateDirectory(Path.Combine(Application.persistentDataPath, "SavesDir")).FullName, "Trucks.airport");
        Assert.True(game.Save(path));
        int errors = Debug.errorCount;

        // What the load menu does with the picked file.
        GameLoader.NextGameStartupData = new GameLoader.NewGameSpecs { filename = path };
        GameLoader.RestartClean();
        EngineLoop.RunFrames(5);

        Assert.Equal(errors, Debug.errorCount);
        var loaded = GUID.Fetch(guid).GetComponent<Agent.SupplyTruck>();
        Assert.True(loaded.gameObject.activeSelf);
        Assert.False(loaded.GetComponent<Prefab>().isPooled);
        Assert.True((loaded.transform.position - position).magnitude < 1f);
    }

    [Fact]
    public void ANewGameFromTheDialogStartsAfterTheOldGamesSearchesEnd()
    {
        // An extra-large map begun from the new-game dialog.
        var dialog = Start.NewGame().newGameDialog;
        dialog.gameObject.SetActive(true);
        dialog.MapSize_Dropdown.GetComponent<Dropdown>().value = 2;
        dialog.BeginNewGame();
        EngineLoop.RunFrames(200);
        var game = Game.current;
        // A search for a far corner is on its thread when the player begins a smaller map.
        game.Map().pathfinderFlow.FindPath(new List<Cell> { game.Map().GetCell(new Vector2(game.size_x - 1, game.size_y - 1)) }, 999);
        EngineLoop.RunFrame();
        dialog = game.newGameDialog;
        dialog.gameObject.SetActive(true);
        dialog.MapSize_Dropdown.GetComponent<Dropdown>().value = 0;
        dialog.BeginNewGame();
        EngineLoop.RunFrames(60);
        Assert.Equal(0, Debug.exceptionCount);
    }

    [Fact]
    public void CameraCentreZoomingChosenInTheSettingsHoldsInTheNextGame()
    {
        // The player picks "Camera Center" in the settings panel.
        var settings = Start.NewGame().globalGameSettings;
        settings.ZoomCentering.value = 1;
        settings.ZoomCentering.value = 0;
        try {
            // The next game's panel comes up at "Camera Center", where the stored choice already is.
            settings = Start.NewGame().globalGameSettings;
            Assert.Equal(0, settings.ZoomCentering.value);
            Assert.False(settings.zoomController.ZoomCenterOnCamera);
        } finally {
            settings.ZoomCentering.value = 1;
        }
    }

    [Fact]
    public void RunwayLightsArePlacedOnTheRunwayFromItsUpgradeDialog()
    {
        var game = Start.NewGame();
        var runway = game.Runways_All.Single();
        Assert.False(runway.lightsEnabled);
        // The inspector's Upgrade button opens the runway's dialog; its lights button puts lights in hand.
        runway.Upgrade();
        EngineLoop.RunFrames(1);
        var button = game.ui.transform.parent.GetComponent<UIButtons>().rwyupgradesModal._buttons.Single(b => b.name == "Runway Lights");
        button.onClick.Invoke();
        var lights = Object.FindObjectsOfType<RunwayUpgrade>().Single();
        Assert.Same(runway, lights.runway);
        var po = lights.GetComponent<PlaceableObject>();

        // Off the runway they are refused; on it the player's click places them, and once built
        // the runway is lit.
        Rect r = runway.GetRect();
        po.transform.position = new Vector3(r.xMin + 5, r.yMin - 5);
        Assert.False(po.ValidatePlacement());
        Assert.Contains("必须更接近跑道。", po.Errors);
        po.transform.position = new Vector3(r.xMin + 5, r.yMin + 5);
        Assert.True(po.ValidatePlacement(), string.Join(" ", po.Errors));
        lights.GetComponent<Prefab>().commitable = true;
        po.OnValidPlacement(false);
        game.ConstructionProjects.Add(new ConstructionProject(po));
        po.SetConstructionState(PlaceableObject.ConstructionState.Finished);
        Assert.True(runway.lightsEnabled);
        Assert.Contains(lights, runway.upgrades);
    }

    [Fact]
    public void ATrashCanOnADesksCellCoversThatCellAndIsRefusedAsOccupied()
    {
        var game = Start.NewGame();
        var desk = Object.FindObjectsOfType<PlaceableObject>().Single(p => p.name == "Gate Agent Desk");
        // What the objects panel's Trash Can button does; the can then follows the mouse cell by cell.
        game.ui.EnableExclusive<ObjectPlacementMouseController>();
        game.ui.GetComponent<ObjectPlacementMouseController>().SetActiveObject("Placeable/Trash Can");
        var can = Object.FindObjectsOfType<PlaceableObject>().Single(p => !p.GetComponent<Prefab>().commitable);

        // The desk lies on an odd row, over an odd and an even column.
        Assert.Equal(2, desk.CoveredGameTiles().Count);
        foreach (Vector2 cell in desk.CoveredGameTiles()) {
            can.transform.position = cell;
            Assert.Equal(new Rect(cell, Vector2.one), can.GetRect());
            Assert.False(can.ValidatePlacement());
            Assert.Contains("阻挡于" + desk.name, can.Errors);
        }
        can.transform.position = desk.CoveredGameTiles()[0] + Vector2.up;
        Assert.Equal(new Rect(desk.CoveredGameTiles()[0] + Vector2.up, Vector2.one), can.GetRect());
        can.ValidatePlacement();
        Assert.DoesNotContain("阻挡于" + desk.name, can.Errors);
    }
}
