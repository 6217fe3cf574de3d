using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Sits on the UI object beside the mouse controllers and the placement indicator, and switches
/// them on and off as one set, so only the tool in use reads the mouse. Also owns the shared hover
/// box, the notification box, dialog focus and the Escape key.
/// </summary>
public class UIManager : MonoBehaviour {

    public UIHoverBox HoverBox;
    public UINotification notification;
    public QueuesMouseController queuesController;
    public UIModal_Utilities utilityController;

    /// <summary>
    /// While set, Escape runs this instead of cancelling the current tool.
    /// </summary>
    [HideInInspector]
    public Action escapeOverride;

    /// <summary>
    /// Every controller of this object that takes the mouse; the set EnableSpecific switches.
    /// </summary>
    static readonly Type[] Controllers = {
        typeof(PlacementIndicator), typeof(ObjectPlacementMouseController), typeof(StaffPlacementMouseController),
        typeof(RoadPlacementController), typeof(QueuesMouseController), typeof(ObjectExtendMouseController),
        typeof(TerrainToolMouse), typeof(UISelectableObject)
    };

    /// <summary>
    /// On while nothing is being placed: hover and selection, the context menu of extendable
    /// objects, and the terrain brush, which waits for the map's draw mode. The placement indicator
    /// stays off; the controllers that need it turn it on.
    /// </summary>
    static readonly Type[] Defaults = { typeof(UISelectableObject), typeof(ObjectExtendMouseController), typeof(TerrainToolMouse) };

    List<Canvas> focusOrder = new List<Canvas>();
    TerrainTools.TerrainTool lastTool;

    void Awake() {
        if (queuesController == null)
            queuesController = GetComponent<QueuesMouseController>();
    }

    public void EnableDefault() {
        EnableSpecific(Defaults);
    }

    public void EnableExclusive<T>() where T : Behaviour {
        EnableSpecific(typeof(T));
    }

    /// <summary>
    /// Turns the given controllers on and every other one off. The others go off first, so their
    /// OnDisable cannot undo what the new ones set up on the shared placement indicator.
    /// </summary>
    public void EnableSpecific(params Type[] types) {
        foreach (Type type in Controllers) {
            if (Array.IndexOf(types, type) < 0)
                SetEnabled(type, false);
        }
        foreach (Type type in types) {
            SetEnabled(type, true);
        }
    }

    void SetEnabled(Type type, bool on) {
        Behaviour controller = GetComponent(type) as Behaviour;
        if (controller == null)
            return;
        // The brush is put down with the controller that draws it, so picking it again later
        // counts as a new pick (see Update).
        if (type == typeof(TerrainToolMouse) && controller.enabled && !on && Game.current != null) {
            GameMap map = Game.current.Map();
            if (map != null && map.IsDrawMode())
                map.SetDrawObject(null);
            lastTool = null;
        }
        controller.enabled = on;
    }

    /// <summary>
    /// Brings a dialog's canvas above the other open dialogs. Dialogs sort above the map's vector
    /// lines, which UISelectableObject puts at size_y + 1.
    /// </summary>
    public void SetFocus(Canvas canvas) {
        if (canvas == null)
            return;
        focusOrder.Remove(canvas);
        focusOrder.Add(canvas);
        SortDialogs();
    }

    public void LoseFocus(Canvas canvas) {
        focusOrder.Remove(canvas);
        SortDialogs();
    }

    void SortDialogs() {
        focusOrder.RemoveAll(e => e == null);
        for (int i = 0; i < focusOrder.Count; i++) {
            focusOrder[i].sortingOrder = Game.current.size_y + 2 + i;
        }
    }

    void Update() {
        if (!Game.isLoaded)
            return;

        // A brush picked in the tiles or zones menu while another tool held the mouse gives the
        // mouse back to the default set, whose TerrainToolMouse draws with it.
        GameMap map = Game.current.Map();
        if (map.activeTool != lastTool) {
            lastTool = map.activeTool;
            TerrainToolMouse brush = GetComponent<TerrainToolMouse>();
            if (lastTool != null && brush != null && !brush.enabled) {
                EnableDefault();
                brush.OnSelectTool(lastTool);
            }
        }

        if (Input.GetKeyDown(KeyCode.Escape))
            OnEscape();
    }

    /// <summary>
    /// Escape first drops the tool in hand (brush, object, staff, road or queue); with nothing in
    /// hand it closes the open build menu.
    /// </summary>
    void OnEscape() {
        if (escapeOverride != null) {
            escapeOverride();
            return;
        }

        GameMap map = Game.current.Map();
        bool holding = map.IsDrawMode() || UIModal.SelectedButton != null;
        foreach (Type type in Controllers) {
            Behaviour controller = GetComponent(type) as Behaviour;
            if (controller != null && controller.enabled != (Array.IndexOf(Defaults, type) >= 0))
                holding = true;
        }

        if (holding) {
            // Edit mode is ended by its own controller, which also hides the queue lines.
            if (queuesController != null && queuesController.enabled)
                queuesController.EndEditMode();
            if (map.IsDrawMode())
                map.SetDrawObject(null);
            UIModal.SetSelectedButton(null);
            HoverBox.Deactivate(HoverBox.owner);
        } else if (Game.current.UIModal_activePanel != null) {
            Game.current.UIModal_activePanel.SetActive(false);
        }
    }
}
