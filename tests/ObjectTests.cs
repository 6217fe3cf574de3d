/*
 * Checks that saved state comes back. A Prefab's component data, serialized to JSON with the
 * game's serializer settings, restores a TrashBag flag on another pooled bag. The assignment list,
 * round-tripped through JSON into a new AssignableObjectManager, yields edges in both directions.
 */
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using Xunit;

public class ObjectTests
{
    [Fact]
    public void ComponentDataComesBackThroughThePrefab()
    {
        Start.NewGame();
        var bag = ObjectPool.current.Fetch("无可放置位/垃圾袋");
        bag.GetComponent<TrashBag>().busy = true;
        string saved = JsonConvert.SerializeObject(bag.GetComponent<Prefab>().GetComponentData(), GameSerializer.Settings());

        var copy = ObjectPool.current.Fetch("无可放置位/垃圾袋");
        // Cleared first so a true value can only come from the saved data.
        copy.GetComponent<TrashBag>().busy = false;
        copy.GetComponent<Prefab>().ConfigureComponents(JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string, object>>(saved, GameSerializer.Settings()));
        Assert.True(copy.GetComponent<TrashBag>().busy);
    }

    [Fact]
    public void AssignmentsComeBackJoinedAfterLoad()
    {
        var game = Start.NewGame();
        var assignments = game.assignments.GetAllAssignments();
        Assert.NotEmpty(assignments);

        var loaded = new AssignableObjectManager();
        loaded.Load(JsonConvert.DeserializeObject<System.Collections.Generic.List<Assignment>>(JsonConvert.SerializeObject(assignments)));
        foreach (var pair in assignments) {
            var a = GUID.Fetch(pair.a).GetComponent<IAssignable>();
            var b = GUID.Fetch(pair.b).GetComponent<IAssignable>();
            Assert.True(loaded.EdgeExists(a, b));
            Assert.True(loaded.EdgeExists(b, a));
        }
    }
}
