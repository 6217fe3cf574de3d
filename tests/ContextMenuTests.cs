using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// The right-click menu on a construction site and on a resizable object. The stand-in reports no
/// mouse button, so a test does what the right click's branch does and then clicks the menu's items.
/// </summary>
public class ContextMenuTests
{
    const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

    static object Call(object target, string method, params object[] args)
    {
        return target.GetType().GetMethod(method, Private).Invoke(target, args);
    }

    static void Set(object target, string field, object value)
    {
        target.GetType().GetField(field, Private).SetValue(target, value);
    }

    // Clicks the shown item whose label starts with the text.
    static void Click(List<ContextMenuItem> items, string label)
    {
        var button = items.Single(i => i.text.StartsWith(label)).button;
        Assert.True(button.gameObject.activeInHierarchy);
        button.OnPointerClick(null);
    }

    [Fact]
    public void ConstructionSiteMenuCancelsTheSite()
    {
        var game = Start.NewGame();
        var map = game.Map();
        TerrainTools.TerrainTool tool;
        Assert.True(ConstructionTests.DrawAsPlayer(map, "Foundation", 100, 40, 5, 5, out tool));
        var project = tool.project;
        Assert.NotEmpty(project.SupplyPiles);
        EngineLoop.RunFrames(5);

        // What the site's OnMouseOver shows on a right click.
        var site = ConstructionIndicator.GetIndicatorAt(new Vector2(102, 42));
        Assert.Same(project, site.project);
        var items = new List<ContextMenuItem> { new ContextMenuItem("取消项目", () => Call(site, "CancelProject"), true) };
        ContextMenuGame.Instance.Show(items, null, () => Call(site, "Deselect"));
        Click(items, "取消项目");
        EngineLoop.RunFrames(5);

        Assert.True(project.isCanceled);
        Assert.DoesNotContain(project, game.ConstructionProjects);
        Assert.False(map.IsProperty(Cell.Property.PendingConstruction, new Vector2(102, 42)));
        Assert.False(items[0].button.transform.parent.gameObject.activeSelf);
        Assert.Equal(0, Debug.exceptionCount);
    }

    // What the controller's Update does for a drag that grabs an edge at from and lets go at to.
    static void Drag(ObjectExtendMouseController controller, Vector3 from, Vector3 to)
    {
        Set(controller, "editType", ObjectExtendMouseController.EditType.Resize);
        Set(controller, "dragStart", from);
        Set(controller, "dragging", true);
        Call(controller, "FindDraggedEdges");
        Call(controller, "ChangeBoxSize", from, false);
        Call(controller, "ChangeBoxSize", to, false);
        Set(controller, "dragging", false);
        Call(controller, "ChangeBoxSize", to, true);
    }

    // The right click on the selected object: its menu.
    static List<ContextMenuItem> RightClick(ObjectExtendMouseController controller, GameObject target)
    {
        Call(controller, "Select", target);
        var items = (List<ContextMenuItem>)Call(controller, "GetContextMenuItems");
        ContextMenuGame.Instance.Show(items);
        return items;
    }

    [Fact]
    public void RunwayIsLengthenedThroughEditAndApplyButNotShortenedBelowItsMinimum()
    {
        var game = Start.NewGame();
        var runway = game.Runways_All[0];
        // The controller's raycast looks on layer 11 only.
        Assert.Equal(2048, 1 << runway.gameObject.layer);
        var controller = game.ui.GetComponent<ObjectExtendMouseController>();
        Assert.True(controller.enabled);
        double balance = game._money.current_balance;

        // 20 long is under the runway's 30: the box stays, and applying changes nothing.
        Click(RightClick(controller, runway.gameObject), "Edit");
        Drag(controller, new Vector3(70, 115), new Vector3(140, 115));
        Click(RightClick(controller, runway.gameObject), "Apply");
        EngineLoop.RunFrames(6 * 30);
        Assert.Equal(new Rect(70, 110, 90, 10), runway.GetRect());
        Assert.Equal(balance, game._money.current_balance);

        // Its left edge drawn out by 10 tiles.
        Click(RightClick(controller, runway.gameObject), "Edit");
        Drag(controller, new Vector3(70, 115), new Vector3(60, 115));
        double price = runway.GetComponent<PlaceableObject>().ResizePrice(new Rect(60, 110, 100, 10));
        Assert.True(price < 0);
        Click(RightClick(controller, runway.gameObject), "Apply Resize ($" + (-price).ToString("00.00") + ")");
        Assert.Equal(balance + price, game._money.current_balance, 6);
        EngineLoop.RunFrames(6 * 30);
        Assert.Equal(new Rect(60, 110, 100, 10), runway.GetRect());
        Assert.StartsWith("大小：(100.0, 10.0)", runway.Inspect(null));
        Assert.Equal(0, Debug.exceptionCount);
    }

    [Fact]
    public void RunwayIsNotLengthenedOntoABuildingSite()
    {
        var game = Start.NewGame();
        var runway = game.Runways_All[0];
        var controller = game.ui.GetComponent<ObjectExtendMouseController>();
        TerrainTools.TerrainTool tool;
        Assert.True(ConstructionTests.DrawAsPlayer(game.Map(), "Foundation", 60, 112, 5, 5, out tool));
        double balance = game._money.current_balance;

        Click(RightClick(controller, runway.gameObject), "Edit");
        Drag(controller, new Vector3(70, 115), new Vector3(60, 115));
        RightClick(controller, runway.gameObject).Single(i => i.text.StartsWith("Apply")).button.OnPointerClick(null);
        EngineLoop.RunFrames(6 * 30);
        Assert.Equal(new Rect(70, 110, 90, 10), runway.GetRect());
        Assert.Equal(balance, game._money.current_balance);
    }
}
