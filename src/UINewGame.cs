/*
 * Sets up the new-game screen. OnEnable resets the controls to their defaults and removes any
 * leftover open dropdown list. BeginNewGame reads the controls into NewGameSpecs, stores them in
 * GameLoader.NextGameStartupData and restarts the game. Init only clears the three switches.
 */
using UnityEngine;
using UnityEngine.UI;

public class UINewGame : MonoBehaviour {
	public GameObject GameMode_Dropdown;
	public GameObject MapSize_Dropdown;
	public GameObject Weather_Toggle;
	public GameObject Events_Toggle;
	public GameObject Tutorial_Toggle;
	public GameObject CleanSlateStart_Toggle;

    public void Init()
    {
        Events_Toggle.GetComponent<Switch>().isOn = false;
        Tutorial_Toggle.GetComponent<Switch>().isOn = false;
        CleanSlateStart_Toggle.GetComponent<Switch>().isOn = false;
    }
	void OnEnable () {
		// The events and tutorial switches are locked, so their values come only from Init or
		// their existing state.
		Events_Toggle.GetComponent<Switch>().interactable = false;
		Tutorial_Toggle.GetComponent<Switch>().interactable = false;
        // Defaults to game mode index 1, which is not sandbox because sandbox is 0, and map size
        // index 0, which maps to medium.
        GameMode_Dropdown.GetComponent<Dropdown>().value = 1;
        MapSize_Dropdown.GetComponent<Dropdown>().value = 0;
        CleanSlateStart_Toggle.GetComponent<Switch>().isOn = false;

		// An open Unity Dropdown creates a "Dropdown List" child at runtime. Destroying it and
		// calling Hide leaves the dropdown closed when the screen reopens.
		if (GameMode_Dropdown.transform.FindChild("Dropdown List") != null) {
			Destroy(GameMode_Dropdown.transform.FindChild("Dropdown List").gameObject);
			GameMode_Dropdown.GetComponent<Dropdown>().Hide();
		}

		if (MapSize_Dropdown.transform.FindChild("Dropdown List") != null) {
			Destroy (MapSize_Dropdown.transform.FindChild("Dropdown List").gameObject);
			MapSize_Dropdown.GetComponent<Dropdown>().Hide();
		}

	}

	public void BeginNewGame() {
		GameLoader.NewGameSpecs specs = new GameLoader.NewGameSpecs();

		// Be defensive in case this is ever changed in future
		specs.MapSize	= Game.MAP_SIZE_MEDIUM;
		specs.isSandbox	= (GameMode_Dropdown.GetComponent<Dropdown>().value == 0);
		// Weather is always on, and Weather_Toggle is not read.
		specs.isWeatherOn = true;
		specs.isEventsOn = Events_Toggle.GetComponent<Switch>().isOn;
		specs.isTutorialOn = Tutorial_Toggle.GetComponent<Switch>().isOn;
		specs.isBlankSlate = CleanSlateStart_Toggle.GetComponent<Switch>().isOn;

		specs.MapSize = Game.MAP_SIZE_MEDIUM;
		// Index 1 gives large, index 2 gives extra large, and any other index falls back to
		// medium.
		switch (MapSize_Dropdown.GetComponent<Dropdown>().value) {
		case 1: specs.MapSize = Game.MAP_SIZE_LARGE; break;
		case 2: specs.MapSize = Game.MAP_SIZE_EXTRALARGE; break;
		default: specs.MapSize = Game.MAP_SIZE_MEDIUM; break;
		}

		// The specs are handed over through a static field before the restart, which reads them
		// when the new game starts.
		GameLoader.NextGameStartupData = specs;
		GameLoader.RestartClean(false);
	}

}
