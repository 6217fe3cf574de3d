using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the game as the host does, so every test runs against the scene the program builds.</summary>
public static class Start
{
    public static Game NewGame(int frames = 5)
    {
        // The game before ends as the program's quitting ends it.
        if (Game.current != null) Game.current.SendMessage("OnApplicationQuit");
        GameLoader.LoadCount = 0;
        Debug.exceptionCount = 0;
        // The same draws each run, so a test sees the same game every time.
        Random.InitState(1);
        RandomInstance.rand = new System.Random(1);
        GameScenes.Launch();
        EngineLoop.RunFrames(frames);
        return Game.current;
    }

    /// <summary>
    /// A clean-slate game begun from the default game's dialog, with three workmen hired in the
    /// deliveries zone as the starting gate does, at the fastest game speed: there the player's work
    /// is the only work.
    /// </summary>
    public static Game CleanSlateWithWorkmen()
    {
        var dialog = Start.NewGame().newGameDialog;
        dialog.gameObject.SetActive(true);
        dialog.CleanSlateStart_Toggle.GetComponent<Switch>().isOn = true;
        dialog.BeginNewGame();
        EngineLoop.RunFrames(5);
        var game = Game.current;
        var deliveries = game.Map().ZonesByType(Zone.ZoneType.Deliveries)[0];
        for (int i = 0; i < 3; i++) game.AddAgent("Staff/Workman", deliveries.coordinates[i * 5], true);
        game.timer.SetSpeed(10, 3);
        return game;
    }
}

public class StartTests
{
    [Fact]
    public void DefaultNewGameBuildsTheGateAndRuns()
    {
        var game = Start.NewGame();
        Assert.True(Game.isLoaded);
        Assert.Equal(160, game.size_x);
        Assert.True(game._money.current_balance < 250000d);
        Assert.True(game.Map().ZonesByType(Zone.ZoneType.Deliveries).Count > 0);
        Assert.Equal(9, game.staff.Count);
        Assert.Contains(game.agents, a => a is Agent.Janitor);
        Assert.NotEmpty(game.AircraftGate_All);
        var runway = Assert.Single(game.Runways_All);
        // The runway's footprint is its 90 x 10 tiles along the top of the map, so it lies across.
        Assert.Equal(new Rect(70, 110, 90, 10), runway.GetRect());
        Assert.True(runway.isHorizontal());

        double before = GameTimer.instance.totalGameSeconds;
        EngineLoop.RunFrames(300);
        Assert.True(GameTimer.instance.totalGameSeconds > before);
        Assert.Equal(0, Debug.exceptionCount);
    }

    [Fact]
    public void CleanSlateFromTheNewGameDialogStartsOverWithNoGate()
    {
        var game = Start.NewGame();
        var dialog = game.newGameDialog;
        dialog.gameObject.SetActive(true);
        dialog.CleanSlateStart_Toggle.GetComponent<Switch>().isOn = true;
        dialog.BeginNewGame();
        EngineLoop.RunFrames(5);

        Assert.NotSame(game, Game.current);
        Assert.Equal(1000000d, Game.current._money.current_balance);
        Assert.Empty(Game.current.Runways_All);
        Assert.Equal(2, GameLoader.LoadCount);
        Assert.Equal(0, Debug.exceptionCount);
    }
}
