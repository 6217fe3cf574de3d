/*
 * Handler methods for the game's HUD buttons. They cover speed controls passing a pair of values
 * to GameTimer.SetSpeed, toggles that flip a panel's active state, quitting, and switching the
 * underground layer. Awake keeps the first instance in the static field and makes the underground
 * layer's game object follow its toggle event.
 */
using UnityEngine;

public class UIButtons : MonoBehaviour {

    public static UIButtons instance;
    public GameObject gameMenu;
    public GameObject objectsModal;
    public GameObject utilitiesModal;
    public GameObject todoList;
    public UIModal_Zones zonesModal;
    public UIModal_RunwayUpgrades rwyupgradesModal;
    public GameObject tutorial;
    public CameraMove cameraMove;
    public CameraZoom cameraZoom;
    public GameObject flightStatusDialog;
    public GameObject flightScheduleEditor;
    public GameObject airlinesMenu;

    public void Awake() {
        // Later copies do not replace instance, but each Awake still adds its own onToggle
        // handler.
        if (instance == null) {
            instance = this;
        }
        UndergroundLayer.onToggle += enabled => {
            GameObject tunnels = UndergroundLayer.instance.gameObject;
            tunnels.SetActive(enabled);
        };
    }

    public void Pause() {
        GameTimer.instance.SetSpeed(0, 0);
    }

    public void Speed1() {
        GameTimer.instance.SetSpeed(1, 1);
    }

    public void Speed2() {
        GameTimer.instance.SetSpeed(4, 2);
    }

    public void Speed3() {
        GameTimer.instance.SetSpeed(10, 3);
    }

    public void Toggle_TodoList() {
        // Each toggle flips activeSelf, so the panel's own state is the only record of whether it
        // is open.
        todoList.SetActive(!todoList.activeSelf);
    }

    public void OnQuit() {
        Application.Quit();
    }

    public void Toggle_GameMenu() {
        gameMenu.SetActive(!gameMenu.activeSelf);
    }

    public void Toggle_FlightStatus() {
        flightStatusDialog.SetActive(!flightStatusDialog.activeSelf);
    }

    public void Toggle_FlightScheduler() {
        flightScheduleEditor.SetActive(!flightScheduleEditor.activeSelf);
    }

    static UndergroundLayerDelegate chi;
    public void Toggle_UndergroundLayer() {
        UndergroundLayer.Toggle();
    }
}
