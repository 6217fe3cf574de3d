/*
 * Round-trips games through save files and the loader. Each test points
 * Application.persistentDataPath at a new temporary folder, so save files from different tests
 * never meet. It builds or places something in a new default game, saves, and then reloads through
 * GameLoader the way the load menu does, which replaces Game.current. Values captured before
 * saving (counts, positions, balance, clock) are compared with the loaded game, and objects are
 * found again by their guid. Other tests cover autosave rotation, an uppercase extension, and a
 * save that names a prefab path that no longer exists.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Agent;
using Xunit;

public class SaveLoadTests
{
    // The save folder the save menu uses, under a new data folder for each test.
    static string SavesDir()
    {
        // A new Guid in the folder name makes each call's data folder distinct.
        Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "saves-" + System.Guid.NewGuid());
        return Directory.CreateDirectory(Path.Combine(Application.persistentDataPath, "SavesDir")).FullName;
    }

    // What the load menu does with the picked file, then the frames of the scene reload.
    static Game Load(string path)
    {
        // On restart the loader reads NextGameStartupData; a filename makes it load that file
        // instead of starting a fresh game.
        GameLoader.NextGameStartupData = new GameLoader.NewGameSpecs { filename = path };
        GameLoader.RestartClean();
        // Five frames let the scene reload and the loaded game become Game.current before it is
        // returned.
        EngineLoop.RunFrames(5);
        return Game.current;
    }

    // A foundation of 8 x 6 at (120, 60), walled and floored at once: its inside is indoors.
    static void BuildRoom(Game game)
    {
        // 8 x 6 from (120, 60) spans x 120 to 127 and y 60 to 65, so (120, 60) is a wall cell on
        // the edge and (122, 62) lies inside; the tests assert exactly these two cells.
        var foundation = game.Map().GetTerrainTool("Foundation");
        foundation.SetPosition(120, 60);
        foundation.SetSize(8, 6);
        foundation.Draw(true);
    }

    [Fact]
    public void SavedGameComesBackThroughTheLoader()
    {
        var game = Start.NewGame();
        string path = Path.Combine(SavesDir(), "My Airport.airport");
        BuildRoom(game);
        // The toilet stands at (100, 40), outside the room; its guid is kept so the reloaded copy
        // can be looked up.
        var toilet = Util.AddObjectProcedurally("Placeable/Toilet", new Vector3(100, 40), PlaceableObject.Orientation.Front).GetComponent<Prefab>();
        int guid = toilet.guid;
        // The balance is moved away from the starting amount, so a matching balance after loading
        // must come from the file.
        game._money.ChangeBalance(-50000, "Cheat.");
        EngineLoop.RunFrames(300);
        double clock = GameTimer.instance.totalGameSeconds;
        double balance = game._money.current_balance;
        // Only commitable, non-pooled prefabs are counted; pooled and uncommitted objects are left
        // out of the comparison.
        int objects = game.prefabs.Count(p => p.commitable && !p.isPooled);
        // The null-conditional makes prefabs without a SupplyPile, or piles with no material,
        // count as not a pile.
        int piles = game.prefabs.Count(p => p.GetComponent<SupplyPile>()?.material != null);
        Assert.NotEqual(0, piles);
        Assert.True(game.Save(path));

        var loaded = Load(path);
        Assert.NotSame(game, loaded);
        Assert.Equal(160, loaded.size_x);
        Assert.True(loaded.Map().IsProperty(Cell.Property.Wall, new Vector2(120, 60)));
        Assert.True(loaded.Map().IsProperty(Cell.Property.Indoors, new Vector2(122, 62)));
        Assert.Equal(game.Map().zones.Count, loaded.Map().zones.Count);
        Assert.Equal(objects, loaded.prefabs.Count(p => p.commitable && !p.isPooled));
        Assert.Equal(piles, loaded.prefabs.Count(p => p.GetComponent<SupplyPile>()?.material != null));
        // GUID.Fetch resolves the saved guid in the loaded game; the object is a new instance but
        // has the same path and position.
        var back = GUID.Fetch(guid);
        Assert.NotSame(toilet, back);
        Assert.Equal("Placeable/Toilet", back.path);
        Assert.Equal(new Vector3(100, 40), back.transform.position);
        Assert.Equal(balance, loaded._money.current_balance);
        // The clock may run on a little during the load frames, so up to 10 seconds past the saved
        // time is accepted.
        Assert.InRange(GameTimer.instance.totalGameSeconds, clock, clock + 10);
        Assert.False(SimAirportTutorial.instance.gameObject.activeSelf);
        // The loaded game autosaves next to the file it came from.
        Assert.Equal(path, loaded.autosavePath);
    }

    // Saves a new game under the name, then runs the given number of autosaves, one every ten
    // seconds; gives the names of the files left in the save folder.
    static string[] SaveAndAutosave(string name, int autosaves, out string dir)
    {
        var game = Start.NewGame();
        dir = SavesDir();
        game.globalGameSettings.AutosaveInterval.value = 0;
        game.globalGameSettings.Autosave.isOn = true;
        // This static scale is lowered so that autosaves come every few seconds rather than every
        // few minutes; the finally block sets it back to 60 for later tests.
        Game.autosave_minutes_to_seconds = 1;
        try {
            game.Save(Path.Combine(dir, name));
            // At 30 frames a game second, each autosave takes 10 x 30 frames, plus 30 frames of
            // slack; for 4 autosaves this is 4 x 300 + 30 = 1230 frames.
            EngineLoop.RunFrames(autosaves * 10 * 30 + 30);
        } finally {
            Game.autosave_minutes_to_seconds = 60;
        }
        // Names are sorted so the expected arrays can be compared in a fixed order.
        return Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(f => f).ToArray();
    }

    [Fact]
    public void AutosaveKeepsThreeRotatingCopiesBesideTheSave()
    {
        string dir;
        var files = SaveAndAutosave("Home.airport", 4, out dir);
        // Four autosaves leave only three copies, so the as0 to as2 names are reused; loading as0
        // shows that an autosave is a complete, loadable game.
        Assert.Equal(new[] { "Home.airport", "Home.as0.airport", "Home.as1.airport", "Home.as2.airport" }, files);
        Assert.True(Load(Path.Combine(dir, "Home.as0.airport")).Map().ZonesByType(Zone.ZoneType.Deliveries).Count > 0);
    }

    [Fact]
    public void AutosaveBesideASaveWithAnUppercaseExtensionKeepsTheSave()
    {
        string dir;
        var files = SaveAndAutosave("Home.AIRPORT", 1, out dir);
        // The save keeps its uppercase name and is not overwritten, while the autosave gets the
        // lowercase ".as0.airport" suffix.
        Assert.Equal(new[] { "Home.AIRPORT", "Home.as0.airport" }, files);
    }

    [Fact]
    public void ObjectWhosePrefabIsGoneIsLeftOutAndTheRestLoads()
    {
        var game = Start.NewGame();
        string path = Path.Combine(SavesDir(), "Old.airport");
        var toilet = Util.AddObjectProcedurally("Placeable/Toilet", new Vector3(100, 40), PlaceableObject.Orientation.Front).GetComponent<Prefab>();
        int guid = toilet.guid;
        game.Save(path);
        // Replacing the quoted path text makes the file name a prefab that does not exist; the
        // quotes limit the change to that exact string value.
        File.WriteAllText(path, File.ReadAllText(path).Replace("\"Placeable/Toilet\"", "\"Placeable/Retired Toilet\""));

        var loaded = Load(path);
        Assert.True(Game.isLoaded);
        // The missing object is dropped, but the load still finishes: the runway and the balance
        // come back.
        Assert.Null(GUID.Fetch(guid));
        Assert.DoesNotContain(loaded.prefabs, p => p.path == "Placeable/Toilet");
        Assert.Contains(loaded.prefabs, p => p.path == "Placeable/Runway");
        Assert.Equal(game._money.current_balance, loaded._money.current_balance);
    }

    [Fact]
    public void ObjectPlacedFromTheObjectsPanelComesBackOnItsCells()
    {
        var game = Start.NewGame();
        string path = Path.Combine(SavesDir(), "Placed.airport");
        BuildRoom(game);
        // The objects panel's Ticketing Desk button; the player points inside the room, turns the
        // desk with the middle button until it faces Left, and clicks.
        game.ui.EnableExclusive<ObjectPlacementMouseController>();
        game.ui.GetComponent<ObjectPlacementMouseController>().SetActiveObject("Placeable/Ticketing Desk");
        // SetActiveObject creates a desk that follows the mouse and is not yet commitable; Single
        // asserts that exactly one such desk exists.
        var desk = Object.FindObjectsOfType<PlaceableObject>().Single(p => !p.GetComponent<Prefab>().commitable);
        // (123.5, 63.5) is the centre of tile (123, 63), inside the room built from 120 to 127
        // across.
        Input.mousePosition = Camera.main.WorldToScreenPoint(new Vector3(123.5f, 63.5f));
        // Four presses are enough to try every orientation, and the cap ends the loop if Left is
        // never reached.
        for (int turns = 0; turns < 4 && desk.facing != PlaceableObject.Orientation.Left; turns++) {
            Input.PressMouseButton(2);
            EngineLoop.RunFrame();
        }
        // A left click places the desk, which makes it commitable.
        Input.PressMouseButton(0);
        EngineLoop.RunFrame();
        Assert.True(desk.GetComponent<Prefab>().commitable);
        Assert.Equal(PlaceableObject.Orientation.Left, desk.facing);
        var cells = desk.CoveredGameTiles().ToArray();
        // Columns 121 to 126 are the room's inside, between the walls at x 120 and 127.
        Assert.All(cells, cell => Assert.InRange(cell.x, 121, 126));
        int guid = desk.GetComponent<Prefab>().guid;
        Assert.True(game.Save(path));

        var loaded = Load(path);
        Assert.Equal(0, Debug.exceptionCount);
        var back = GUID.Fetch(guid).GetComponent<PlaceableObject>();
        Assert.Equal(cells, back.CoveredGameTiles());
        // placeableObjects is indexed [y][x]; every cell the desk covered must point back to the
        // reloaded desk.
        Assert.All(cells, cell => Assert.Same(back, loaded.Map().placeableObjects[(int)cell.y][(int)cell.x]));
    }
}
