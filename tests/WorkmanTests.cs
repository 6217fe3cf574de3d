using System;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// Workmen out of work: they walk home to the deliveries zone, wait there, and take the next job
/// that is queued.
/// </summary>
public class WorkmanTests
{
    static bool RunUntil(Func<bool> done, int maxFrames)
    {
        for (int frames = 0; frames < maxFrames && !done(); frames += 10) EngineLoop.RunFrames(10);
        return done();
    }

    [Fact]
    public void ProjectQueuedAfterTheWorkmenWentIdleIsBuilt()
    {
        var game = Start.NewGame();
        game.globalGameSettings.InstantBuild.isOn = true;
        game.timer.SetSpeed(10, 3);
        var workmen = game.agents.OfType<Agent.Workman>().ToList();
        // Unable is the wait a workman starts only once he has walked home with nothing to do.
        Assert.True(RunUntil(() => game.ConstructionProjects.Count == 0 && workmen.All(w => w.fsm.State == Agent.BaseAgent.State.Unable), 6000));

        var map = game.Map();
        var foundation = map.GetTerrainTool("Foundation");
        map.SetDrawObject(foundation);
        foundation.SetSize(5, 5);
        foundation.SetPosition(100, 60);
        PlacementValidator unused;
        Assert.True(foundation.ValidatePlacement(out unused));
        foundation.OnValidPlacement();
        foundation.Draw(false);

        Assert.True(RunUntil(() => foundation.project.isFinished, 1500));
        Assert.True(map.IsProperty(Cell.Property.Wall, new Vector2(100, 60)));
        Assert.True(map.IsProperty(Cell.Property.Indoors, new Vector2(102, 62)));
    }
}
