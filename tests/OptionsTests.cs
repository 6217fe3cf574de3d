/*
 * Drives the new-game dialog, the tutorial panel, the global and graphics settings and the
 * functional-error warnings through their widgets, and checks what each change does to the running
 * game. NewGameFromTheDialog starts a default game to reach its dialog, sets the dropdowns and
 * switches, begins the chosen game and lets it settle for five frames. Click sends a null pointer
 * event to a Selectable. Settings kept in PlayerPrefs carry into later games, so the settings test
 * resets them in a finally block.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class OptionsTests
{
    /// <summary>
    /// gameMode and mapSize are dropdown indices; the first test passes 0 and 1 for a sandbox on a
    /// 200 by 160 map.
    /// </summary>
    static Game NewGameFromTheDialog(bool blankSlate, int gameMode = 1, int mapSize = 0, bool tutorial = false)
    {
        var dialog = Start.NewGame().newGameDialog;
        dialog.gameObject.SetActive(true);
        dialog.GameMode_Dropdown.GetComponent<Dropdown>().value = gameMode;
        dialog.MapSize_Dropdown.GetComponent<Dropdown>().value = mapSize;
        dialog.Tutorial_Toggle.GetComponent<Switch>().isOn = tutorial;
        dialog.CleanSlateStart_Toggle.GetComponent<Switch>().isOn = blankSlate;
        dialog.BeginNewGame();
        EngineLoop.RunFrames(5);
        return Game.current;
    }

    static void Click(Selectable widget)
    {
        ((UnityEngine.EventSystems.IPointerClickHandler)widget).OnPointerClick(null);
    }

    [Fact]
    public void ALargeSandboxWithTheTutorialStartsWithThoseOptions()
    {
        var game = NewGameFromTheDialog(false, 0, 1, true);
        // The helper starts two games, the one that reaches the dialog and the one it begins,
        // hence 2.
        Assert.Equal(2, GameLoader.LoadCount);
        Assert.Equal(200, game.size_x);
        Assert.Equal(160, game.size_y);
        Assert.True(game.isSandbox);
        Assert.True(game.isTutorialOn);
        Assert.True(game.isWeatherOn);
        Assert.False(game.isEventsOn);
        // Not a blank slate: the starting gate is built on the larger map.
        Assert.NotEmpty(game.AircraftGate_All);
        Assert.True(Assert.Single(game.Runways_All).GetRect().yMax <= 160);

        // A sandbox lets the player build with no money.
        game._money.ChangeBalance(-game._money.current_balance - 1000000d, "test");
        game.ui.EnableExclusive<ObjectPlacementMouseController>();
        game.ui.GetComponent<ObjectPlacementMouseController>().SetActiveObject("Placeable/Dumpster");
        // The balance is now minus 1,000,000, the whole balance plus a million taken off. Putting
        // the dumpster in hand creates it in the Planned state, the only such object, which is how
        // it is found.
        var dumpster = UnityEngine.Object.FindObjectsOfType<PlaceableObject>().Single(p => p.constructionState == PlaceableObject.ConstructionState.Planned);
        dumpster.transform.position = new Vector3(2, 36);
        Assert.True(dumpster.ValidatePlacement());
        Assert.Equal(0, Debug.exceptionCount);
    }

    [Fact]
    public void TheTutorialShowsItsStepsOneByOneAndEnds()
    {
        Start.NewGame();
        var tutorial = SimAirportTutorial.instance;
        Assert.Equal("Welcome", tutorial.Heading.text);
        Assert.False(tutorial.PrevBtn.interactable);

        Click(tutorial.NextBtn);
        // Steps count from 1: Welcome is 1, Terminal 2, Flights 3.
        Assert.Equal(2, tutorial.CurrentStep);
        Assert.Equal("Terminal", tutorial.Heading.text);
        Assert.StartsWith("Lay a foundation", tutorial.Body.text);
        Assert.True(tutorial.PrevBtn.interactable);

        Click(tutorial.PrevBtn);
        Assert.Equal("Welcome", tutorial.Heading.text);
        Click(tutorial.NextBtn);
        Click(tutorial.NextBtn);
        Assert.Equal("Flights", tutorial.Heading.text);
        Assert.Single(tutorial.GetComponents<TutorialStep>(), s => s.enabled);

        Click(tutorial.NextBtn);
        Assert.False(tutorial.gameObject.activeSelf);
        // Next on the last step hides the panel and puts the step counter back to 1.
        Assert.Equal(1, tutorial.CurrentStep);
        Assert.DoesNotContain(tutorial.GetComponents<TutorialStep>(), s => s.enabled);
        Assert.Equal(0, Debug.exceptionCount);
    }

    [Fact]
    public void GlobalSettingsReachTheGameAndAreKeptForTheNextGame()
    {
        var game = Start.NewGame();
        var settings = game.globalGameSettings;
        settings.CameraZoomSpeed.value = 3;
        settings.CameraPanSpeed.value = 0.5f;
        settings.ZoomCentering.value = 0;
        settings.EdgeScrolling.isOn = false;
        settings.GameVolume.value = 40;
        settings.Autosave.isOn = true;
        settings.AutosaveInterval.value = 2;
        settings.DebugView.value = TilePropertyDisplay.WALKABLE;

        // Each control is read back where it takes effect. Zoom speed 3 gives zoomSpeed01 0.75,
        // edge scrolling off zeroes the hover padding, interval 2 gives Autosave_Interval 30, and
        // the volume goes to PlayerPrefs.
        Assert.Equal(3, settings.zoomController.zoomSpeed);
        Assert.Equal(0.75f, settings.zoomSpeed01);
        Assert.Equal(0.5f, settings.moveController.cameraPanSpeed);
        Assert.False(settings.zoomController.ZoomCenterOnCamera);
        Assert.Equal(0f, settings.moveController.hoverActivePadding);
        Assert.True(Game.Autosave_Enabled);
        Assert.True(settings.AutosaveInterval.interactable);
        Assert.Equal(30, Game.Autosave_Interval);
        Assert.Equal("Walkable", TilePropertyDisplay.instance.curProperty);
        Assert.Equal(40f, PlayerPrefs.GetFloat("Audio_Volume_Master"));
        settings.ZoneOverlays.isOn = false;
        // The zone overlay switch shows and hides the map's zone layer.
        Assert.False(game.Map().layers[Zone.LAYER].gameObject.activeSelf);
        settings.ZoneOverlays.isOn = true;
        Assert.True(game.Map().layers[Zone.LAYER].gameObject.activeSelf);

        // The next game's panel comes up with the stored choices and hands them to the game again.
        try {
            settings = Start.NewGame().globalGameSettings;
            Assert.Equal(3, settings.zoomController.zoomSpeed);
            Assert.Equal(0.5f, settings.moveController.cameraPanSpeed);
            Assert.False(settings.EdgeScrolling.isOn);
            Assert.Equal(0f, settings.moveController.hoverActivePadding);
            Assert.Equal(40f, settings.GameVolume.value);
            Assert.True(settings.Autosave.isOn);
            Assert.Equal(2, settings.AutosaveInterval.value);
            Assert.Equal(30, Game.Autosave_Interval);
            Assert.Equal(0, Debug.exceptionCount);
        } finally {
            // The stored choices outlive the game: they go back to their defaults for the other tests.
            settings.CameraZoomSpeed.value = 2;
            settings.CameraPanSpeed.value = 0.3f;
            settings.ZoomCentering.value = 1;
            settings.EdgeScrolling.isOn = true;
            settings.GameVolume.value = 100;
            settings.Autosave.isOn = false;
            settings.AutosaveInterval.value = 1;
        }
    }

    [Fact]
    public void GraphicsSettingsReachTheScreenAndAreKeptOrReverted()
    {
        var game = Start.NewGame();
        var video = game.videoSettingsDialog;
        // A new game starts with shadows off, no anti-aliasing, a canvas scale of 1 and three
        // resolutions to choose from.
        Assert.Equal(ShadowQuality.Disable, QualitySettings.shadows);
        Assert.Equal(0, QualitySettings.antiAliasing);
        Assert.Equal(new[] { "1280 x 720", "1600 x 900", "1920 x 1080" }, video.resolutionDropdown.options.Select(o => o.text));
        Assert.Equal(QualitySettings.GetQualityLevel(), video.qualityDropdown.value);
        var scaler = GameObject.Find("UI").GetComponent<CanvasScaler>();
        Assert.Equal(1f, scaler.scaleFactor);

        // UI scale 5 gives a canvas scale factor of 1.5 and is stored under ui_scale.
        video.UIScale.value = 5;
        Assert.Equal(1.5f, scaler.scaleFactor);
        Assert.Equal(5, PlayerPrefs.GetInt("ui_scale"));
        video.UIScale.value = 3;

        // A new resolution waits for the player to keep it.
        video.resolutionDropdown.value = 0;
        // The resolution applies at once; only the confirmation waits.
        Assert.Equal(1280, Screen.width);
        Assert.Equal(720, Screen.height);
        EngineLoop.RunFrames(30);
        Assert.True(video.confirmationBox.activeSelf);
        // After 30 frames, one second, the countdown reads 9.
        Assert.Contains("Will Revert in 9 seconds", video.text.text);
        // The first button keeps the change; 330 frames later the resolution is unchanged.
        Click(video.confirmationBox.GetComponentsInChildren<Button>()[0]);
        Assert.False(video.confirmationBox.activeSelf);
        EngineLoop.RunFrames(330);
        Assert.Equal(1280, Screen.width);

        // A change the player does not keep goes back after ten seconds.
        int quality = QualitySettings.GetQualityLevel();
        video.qualityDropdown.value = 1;
        Assert.Equal(1, QualitySettings.GetQualityLevel());
        // 330 frames passes the ten-second countdown, so the quality and the dropdown both return
        // to the old level and the box closes.
        EngineLoop.RunFrames(330);
        Assert.Equal(quality, QualitySettings.GetQualityLevel());
        Assert.Equal(quality, video.qualityDropdown.value);
        Assert.False(video.confirmationBox.activeSelf);

        // Full screen snaps to the largest mode; Revert gives the window back at once.
        video.fullScreen.isOn = false;
        // The second button reverts, so full screen comes back at the current 1280 width.
        Click(video.confirmationBox.GetComponentsInChildren<Button>()[1]);
        Assert.True(Screen.fullScreen);
        Assert.Equal(1280, Screen.width);
        video.fullScreen.isOn = false;
        video.fullScreen.isOn = true;
        // Switching full screen on and keeping it moves to 1920, the last resolution option, index
        // 2.
        Click(video.confirmationBox.GetComponentsInChildren<Button>()[0]);
        Assert.True(Screen.fullScreen);
        Assert.Equal(1920, Screen.width);
        Assert.Equal(2, video.resolutionDropdown.value);
        Assert.Equal(0, Debug.exceptionCount);
    }

    /// <summary>
    /// Looks among the game object's direct children for an icon named ObjectWarning within one
    /// unit of the object. A half-tile offset on both axes is about 0.71 away, so it counts.
    /// Returns null when none is there.
    /// </summary>
    static GameObject WarningAt(GameObject obj)
    {
        // The icon is put at the object's place plus half a tile.
        return Game.current.transform.Cast<Transform>().Select(t => t.gameObject)
            .FirstOrDefault(g => g.name == "ObjectWarning" && Vector2.Distance(g.transform.position, obj.transform.position) < 1f);
    }

    [Fact]
    public void ObjectsThatDoNotWorkAreFlaggedAndTheAirportListsWhatItLacks()
    {
        // A blank slate, so only the desk and gate placed here are checked.
        var game = NewGameFromTheDialog(true);
        var desk = Util.AddObjectProcedurally("Placeable/Gate Agent Desk", new Vector3(60, 60), PlaceableObject.Orientation.Front).GetComponent<GateAgentDesk>();
        var gate = Util.AddObjectProcedurally("Placeable/Airplane Gate", new Vector3(90, 60), PlaceableObject.Orientation.Front).GetComponent<AircraftGate>();

        // The manager's check runs every 5 seconds, the first 10 seconds after the start.
        EngineLoop.RunFrames(300);
        // At 30 frames a second, 300 frames reach the first check at ten seconds.
        Assert.NotNull(WarningAt(desk.gameObject));
        Assert.NotNull(WarningAt(gate.gameObject));
        Assert.Contains("需要分配一飞机登机口。", desk.FunctionalErrors);
        Assert.Contains("至少需要分配一个登机口代理台", gate.FunctionalErrors);

        // Assigned to the gate, the desk works and loses its warning at the next check; the gate
        // still lacks its secure area, taxiway and door.
        game.assignments.EditAssignments(desk);
        // Selecting the desk for editing, picking the gate and then deselecting is how a player
        // joins them.
        game.assignments.OnAssignment(gate);
        game.assignments.OnUnselected();
        // 160 frames cover the next five-second check at 150 frames, with room to spare.
        EngineLoop.RunFrames(160);
        Assert.Same(gate, desk.gate);
        Assert.Null(WarningAt(desk.gameObject));
        Assert.NotNull(WarningAt(gate.gameObject));
        Assert.DoesNotContain("至少需要分配一个登机口代理台", gate.FunctionalErrors);
        Assert.Contains("需要安全区域。", gate.FunctionalErrors);

        // The airport status panel lists what keeps flights away.
        var status = GameObject.Find("UI").GetComponentInChildren<GameSettingsDialog>(true);
        GameObject.Find("UI").GetComponent<UIButtons>().Toggle_GameMenu();
        // The status dialog is switched on directly, and one frame lets it fill in its text.
        status.gameObject.SetActive(true);
        EngineLoop.RunFrame();
        Assert.Equal("机场状态 - 运转需求不满足", status.AirportRequirementsHeading.text);
        // RemoveEmptyEntries drops empty lines, such as one left by a trailing newline, so the
        // three needs match exactly.
        Assert.Equal(new[] { "Requires a runway", "Requires a Ticketing zone", "Requires a Security zone" },
            status.AirportRequirements.text.Split('\n', System.StringSplitOptions.RemoveEmptyEntries));
        Assert.Equal(0, Debug.exceptionCount);
    }
}
