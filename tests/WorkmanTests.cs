using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// Workmen out of work: they walk home to the deliveries zone, wait there, and take the next job
/// that is queued.
/// </summary>
public class WorkmanTests
{
    [Fact]
    public void ProjectQueuedAfterTheWorkmenWentIdleIsBuilt()
    {
        var game = Start.NewGame();
        game.globalGameSettings.InstantBuild.isOn = true;
        game.timer.SetSpeed(10, 3);
        var workmen = game.agents.OfType<Agent.Workman>().ToList();
        // Unable is the wait a workman starts only once he has walked home with nothing to do.
        Assert.True(ConstructionTests.RunUntil(() => game.ConstructionProjects.Count == 0 && workmen.All(w => w.fsm.State == Agent.BaseAgent.State.Unable), 6000));

        var map = game.Map();
        TerrainTools.TerrainTool foundation;
        Assert.True(ConstructionTests.DrawAsPlayer(map, "Foundation", 100, 60, 5, 5, out foundation));

        Assert.True(ConstructionTests.RunUntil(() => foundation.project.isFinished, 1500));
        Assert.True(map.IsProperty(Cell.Property.Wall, new Vector2(100, 60)));
        Assert.True(map.IsProperty(Cell.Property.Indoors, new Vector2(102, 62)));
    }
}
