/*
 * Checks the default game's panels through the entry points a player uses. OpenPanel finds a panel
 * even while it is inactive, shows it, and runs one frame so its buttons are built. Paths reads
 * the prefab paths of only the active buttons. The tests cover what the objects, staff, tileset
 * and zones panels list, how the toolbar buttons switch panels, how Escape steps back from
 * placement, and the agent inspector with its follow action. Where only a non-public handler
 * exists, the tests call it through reflection.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class UITests
{
    /// <summary>
    /// The UIModal constraint gives access to ShowModal and _buttons for every panel type.
    /// </summary>
    static T OpenPanel<T>() where T : UIModal
    {
        var panel = GameObject.Find("UI").GetComponentInChildren<T>(true);
        panel.ShowModal();
        EngineLoop.RunFrame();
        return panel;
    }

    static string[] Paths(UIModal panel)
    {
        // Inactive buttons are filtered out, so the staff test can check which entries are hidden
        // as well as which are shown.
        return panel._buttons.Where(b => b.gameObject.activeSelf).Select(b => b.GetComponent<UIModalButton>().prefab_path).ToArray();
    }

    [Fact]
    public void TheObjectsPanelListsThePlaceableObjectsByTheirPaths()
    {
        Start.NewGame();
        var paths = Paths(OpenPanel<UIModal_Objects>());
        // The objects panel must have one active button for each prefab under the Resources
        // "Placeable" folder.
        Assert.Equal(Resources.LoadAll<GameObject>("Placeable").Length, paths.Length);
        Assert.Contains("Placeable/Door", paths);
        // Every listed path must load to a prefab that carries a PlaceableObject.
        Assert.All(paths, p => Assert.NotNull(Resources.Load<GameObject>(p).GetComponent<PlaceableObject>()));
    }

    [Fact]
    public void TheStaffPanelListsOnlyTheStaffThatIsHired()
    {
        Start.NewGame();
        var paths = Paths(OpenPanel<UIModal_Staff>());
        Assert.Contains("Staff/Janitor", paths);
        Assert.Contains("Staff/Workman", paths);
        Assert.DoesNotContain("Staff/Passenger", paths);
        Assert.DoesNotContain("Staff/Laborer", paths);
    }

    [Fact]
    public void EachPanelOpensFromItsToolbarButtonAndClosesTheOneOpenBefore()
    {
        Start.NewGame();
        var ui = GameObject.Find("UI").transform;
        GameObject before = null;
        foreach (Transform button in ui.Find("Toolbar")) {
            ((UnityEngine.EventSystems.IPointerClickHandler)button.GetComponent<Button>()).OnPointerClick(null);
            EngineLoop.RunFrame();
            // Each toolbar button shares its name with the panel under UI that it opens.
            var panel = ui.Find(button.name).GetComponent<UIModal>().gameObject;
            Assert.True(panel.activeSelf);
            // Opening a panel must deactivate the panel opened before it.
            if (before != null) Assert.False(before.activeSelf);
            before = panel;
        }
        // The Toolbar's children must appear in exactly this order.
        Assert.Equal(new[] { "Objects", "Tileset", "Zones", "Utilities", "Staff", "Queues", "Reports", "Research" }, ui.Find("Toolbar").Cast<Transform>().Select(t => t.name));
        Assert.Equal(0, Debug.exceptionCount);
    }

    [Fact]
    public void TheTileBarListsTheTerrainToolsButNotTheZones()
    {
        Start.NewGame();
        var names = OpenPanel<UIModal_Tileset>()._buttons.Select(b => b.name).ToArray();
        Assert.Contains("Floor01", names);
        // Restroom is listed in the zones panel, not in the tile bar.
        Assert.DoesNotContain("Restroom", names);
        Assert.Contains("Restroom", OpenPanel<UIModal_Zones>()._buttons.Select(b => b.name));
    }

    [Fact]
    public void ChoosingAnObjectHandsTheMouseToPlacementAndEscapeGivesTheDefaultsBack()
    {
        var game = Start.NewGame();
        var objects = OpenPanel<UIModal_Objects>();
        objects._buttons.First(b => b.GetComponent<UIModalButton>().prefab_path == "Placeable/Toilet").onClick.Invoke();
        Assert.True(game.ui.GetComponent<ObjectPlacementMouseController>().enabled);
        Assert.False(game.ui.GetComponent<UISelectableObject>().enabled);

        // OnEscape is a non-public instance method, so it needs the Instance and NonPublic binding
        // flags.
        var escape = typeof(UIManager).GetMethod("OnEscape", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        escape.Invoke(game.ui, null);
        Assert.False(game.ui.GetComponent<ObjectPlacementMouseController>().enabled);
        Assert.True(game.ui.GetComponent<UISelectableObject>().enabled);
        // The first Escape only drops the object in hand; the objects panel stays open.
        Assert.True(objects.gameObject.activeSelf);

        // With nothing in hand, Escape closes the open menu.
        escape.Invoke(game.ui, null);
        Assert.False(objects.gameObject.activeSelf);
    }

    [Fact]
    public void SelectingAnAgentOpensTheInspectorAndFollowKeepsTheCameraOnIt()
    {
        var game = Start.NewGame();
        var inspector = game.ui.GetComponent<UISelectableObject>();
        var janitor = game.agents.First(a => a is Agent.Janitor);
        // A click on the agent: the inspector's Update hands what the pointer hits to Selected_Enter.
        typeof(UISelectableObject).GetMethod("Selected_Enter", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            .Invoke(inspector, new object[] { janitor.gameObject });
        Assert.True(inspector.dialog.activeSelf);
        Assert.Equal(janitor.name, inspector.txtTitle.text);
        var actions = inspector.dialog.GetComponentInChildren<UITab>().ActionContainer.transform;
        // The fire action's button is named with the janitor's FirePrice.
        Assert.NotNull(actions.Find("Fire ($" + janitor.FirePrice + ")"));

        actions.Find("跟随").GetComponent<Button>().onClick.Invoke();
        EngineLoop.RunFrames(30);
        // Positions are compared as Vector2 because the camera's z differs from the agent's; after
        // 30 frames the camera must be centred on the janitor.
        Assert.Equal((Vector2)janitor.transform.position, (Vector2)Camera.main.transform.position);
    }
}
