/*
 * Drives the game menu and the to-do list as a player would, through pointer clicks sent straight
 * to named buttons on the UI object or the menu. Click finds the child by name and passes a null
 * event to its Button. OpenMenu, SaveAs and Listed build on Click to open the menu, save under a
 * name and read the saved-games list in display order. The save test writes into a fresh temporary
 * folder and sets static autosave values, which outlive the game, so its finally block puts them
 * back.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>The game menu and the to-do list, opened from the toolbar and used through their buttons.</summary>
public class GameMenuTests
{
    // A click on the named button under parent, as the pointer would send it.
    static void Click(GameObject parent, string name)
    {
        ((UnityEngine.EventSystems.IPointerClickHandler)parent.transform.Find(name).GetComponent<Button>()).OnPointerClick(null);
    }

    static GameObject OpenMenu()
    {
        Click(GameObject.Find("UI"), "Menu");
        var menu = GameObject.Find("UI").GetComponent<UIButtons>().gameMenu;
        Assert.True(menu.activeSelf);
        return menu;
    }

    // Types the name and clicks Save, then waits out the half second of "saving" before the save.
    static void SaveAs(GameObject menu, string name)
    {
        menu.transform.Find("Save Name").GetComponent<InputField>().text = name;
        Click(menu, "Save");
        EngineLoop.RunFrames(20);
    }

    static string[] Listed(GameObject menu)
    {
        // Takes the first Text of each direct child of Saved Games, in child order; the asserts
        // below show the newest save first.
        return menu.transform.Find("Saved Games").Cast<Transform>().Select(t => t.GetComponentsInChildren<Text>()[0].text).ToArray();
    }

    [Fact]
    public void GamesSavedUnderTwoNamesAreListedAutosavedAndOneLoadsBack()
    {
        // A new GUID per run keeps saves from other runs out of the folder that Directory.GetFiles
        // and the list read.
        Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "saves-" + System.Guid.NewGuid());
        string dir = Path.Combine(Application.persistentDataPath, "SavesDir");
        var game = Start.NewGame();
        Click(GameObject.Find("UI"), "Pause");
        var settings = game.globalGameSettings;
        settings.AutosaveInterval.value = 0;
        settings.Autosave.isOn = true;
        // The finally block puts this back to 60; at 1 the autosave falls due within the frames
        // run below.
        Game.autosave_minutes_to_seconds = 1;
        try {
            var menu = OpenMenu();
            var notice = menu.GetComponent<UISaveGameMenu>().SavingNotify;
            SaveAs(menu, "  ");
            // Directory.GetFiles throws on a missing folder, so this also shows the save folder
            // exists after the blank attempt.
            Assert.Empty(Directory.GetFiles(dir));
            Assert.False(notice.activeSelf);

            int toilet = Util.AddObjectProcedurally("Placeable/Toilet", new Vector3(100, 40), PlaceableObject.Orientation.Front).GetComponent<Prefab>().guid;
            game._money.ChangeBalance(-50000, "Cheat.");
            // Read after the 50,000 charge, so after loading Bravo, which was saved once 1,000
            // more was spent, the balance is this minus 1,000.
            double balance = game._money.current_balance;
            SaveAs(menu, "Alpha");
            Assert.Equal("已保存！", notice.GetComponentInChildren<Text>().text);
            Assert.Equal(Path.Combine(dir, "Alpha.airport"), game.autosavePath);
            // Autosave runs from that first save on, every ten seconds here.
            EngineLoop.RunFrames(10 * 30 + 30);
            Assert.True(File.Exists(Path.Combine(dir, "Alpha.as0.airport")));

            game._money.ChangeBalance(-1000, "Cheat.");
            SaveAs(menu, "Bravo");
            Assert.Equal(new[] { "Bravo", "Alpha.as0", "Alpha" }, Listed(menu));

            // Alpha again asks before it is overwritten.
            game._money.ChangeBalance(-500, "Cheat.");
            SaveAs(menu, "Alpha");
            var overwrite = menu.transform.Find("Confirm Overwrite").gameObject;
            Assert.True(overwrite.activeSelf);
            Click(overwrite, "Overwrite");
            EngineLoop.RunFrames(20);
            Assert.False(overwrite.activeSelf);
            // The rewritten Alpha moves to the top, ahead of Bravo and the autosave.
            Assert.Equal(new[] { "Alpha", "Bravo", "Alpha.as0" }, Listed(menu));

            var entry = menu.transform.Find("Saved Games").GetComponentsInChildren<Button>().First(b => b.GetComponentInChildren<Text>().text == "Bravo");
            entry.OnPointerClick(null);
            Click(menu, "Load");
            EngineLoop.RunFrames(5);
            var loaded = Game.current;
            Assert.NotSame(game, loaded);
            // The 500 spent after Bravo was saved is absent from the loaded balance.
            Assert.Equal(balance - 1000, loaded._money.current_balance);
            Assert.Equal("Placeable/Toilet", GUID.Fetch(toilet).path);
            Assert.Equal(Path.Combine(dir, "Bravo.airport"), loaded.autosavePath);
            Assert.Equal(0, Debug.exceptionCount);
        } finally {
            Game.autosave_minutes_to_seconds = 60;
            Game.current.globalGameSettings.Autosave.isOn = false;
            Game.current.globalGameSettings.AutosaveInterval.value = 1;
        }
    }

    [Fact]
    public void AirportStatusOpensFromTheMenuWithWhatTheAirportLacks()
    {
        Start.NewGame();
        var menu = OpenMenu();
        Click(menu, "Status");
        var status = menu.GetComponentInChildren<GameSettingsDialog>();
        EngineLoop.RunFrame();
        Assert.Equal("机场状态 - 运转需求不满足", status.AirportRequirementsHeading.text);
        // The requirements text holds one line per unmet need, so the line is matched whole.
        Assert.Contains("Ticketing zone does not meet its requirements", status.AirportRequirements.text.Split('\n'));
        Click(status.gameObject, "Close");
        Assert.False(status.gameObject.activeSelf);
        Click(GameObject.Find("UI"), "Menu");
        Assert.False(menu.activeSelf);
    }

    [Fact]
    public void ToDoListTogglesFromTheToolbar()
    {
        var game = Start.NewGame();
        Assert.False(game.todoList.gameObject.activeSelf);
        Click(GameObject.Find("UI"), "To-do");
        Assert.True(game.todoList.gameObject.activeSelf);
        Click(GameObject.Find("UI"), "To-do");
        Assert.False(game.todoList.gameObject.activeSelf);
    }
}
