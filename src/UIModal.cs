using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Agent;

/// <summary>
/// Base of the build menus: a panel of UIModalButtons made from prefabButton inside
/// ContentContainer. One panel is open at a time (Game.UIModal_activePanel) and one button of all
/// panels is selected at a time (Game.UIModal_SelectedButton); the selected button holds the tool
/// in hand, and clearing the selection gives the mouse back to the default controllers.
/// </summary>
public class UIModal : MonoBehaviour {

    public GameObject prefabButton;
    public GameObject ContentContainer;

    [HideInInspector]
    public List<Button> _buttons = new List<Button>();

    /// <summary>
    /// Folder buttons whose object belongs to none of Properties_Yes (when it is not empty), or to
    /// any of Properties_No, are hidden.
    /// </summary>
    [HideInInspector]
    public List<PlaceableObject.GroupType> Properties_Yes = new List<PlaceableObject.GroupType>();
    [HideInInspector]
    public List<PlaceableObject.GroupType> Properties_No = new List<PlaceableObject.GroupType>();

    public static Button SelectedButton {
        get { return Game.current.UIModal_SelectedButton; }
    }

    public static void SetSelectedButton(Button button) {
        Button previous = SelectedButton;
        if (previous != null && previous != button && previous.GetComponent<UIModalButton>() != null && previous.GetComponent<UIModalButton>().SelectedGraphicOverlay != null)
            previous.GetComponent<UIModalButton>().LightOff();

        Game.current.UIModal_SelectedButton = button;
        if (button == null) {
            Game.current.ui.EnableDefault();
        } else if (button.GetComponent<UIModalButton>() != null && button.GetComponent<UIModalButton>().SelectedGraphicOverlay != null) {
            button.GetComponent<UIModalButton>().LightOn();
        }
    }

    public static void SetButtonEnabled(Button button) {
        button.interactable = true;
    }

    /// <summary>
    /// A disabled button cannot stay selected, so its tool is put down too.
    /// </summary>
    public static void SetButtonDisabled(Button button) {
        button.interactable = false;
        if (SelectedButton == button)
            SetSelectedButton(null);
    }

    /// <summary>
    /// Opens this panel and closes the one open before. A selection made in another panel is
    /// cleared without resetting the controllers, since a panel may take the mouse before it is
    /// shown (UIModal_Queues starts its edit mode first).
    /// </summary>
    public virtual void ShowModal() {
        if (SelectedButton != null && !_buttons.Contains(SelectedButton)) {
            if (SelectedButton.GetComponent<UIModalButton>() != null && SelectedButton.GetComponent<UIModalButton>().SelectedGraphicOverlay != null)
                SelectedButton.GetComponent<UIModalButton>().LightOff();
            Game.current.UIModal_SelectedButton = null;
        }

        GameObject previous = Game.current.UIModal_activePanel;
        if (previous != null && previous != gameObject)
            previous.SetActive(false);
        Game.current.UIModal_activePanel = gameObject;
        gameObject.SetActive(true);
        SetButtonState();
    }

    /// <summary>
    /// Buttons of objects whose tech tree levels are not reached are disabled.
    /// </summary>
    public virtual void SetButtonState() {
        foreach (var button in _buttons) {
            var modalButton = button.GetComponent<UIModalButton>();
            var tech = (modalButton == null || modalButton.prefab == null) ? null : modalButton.prefab.GetComponent<TechTreeRequirements>();
            if (tech != null && !tech.MeetsTechRequirements())
                SetButtonDisabled(button);
            else
                SetButtonEnabled(button);
        }
    }

    /// <summary>
    /// Called with the Resources path of the prefab whose folder button was clicked.
    /// </summary>
    public virtual void ButtonOnClick(string path) {
    }

    public virtual void Update() {
    }

    protected virtual void OnEnable() {
        ApplyFilter();
    }

    /// <summary>
    /// Closing a panel puts down the tool its selected button held.
    /// </summary>
    protected virtual void OnDisable() {
        if (Game.isQuitting)
            return;
        if (SelectedButton != null && _buttons.Contains(SelectedButton))
            SetSelectedButton(null);
        if (Game.current.UIModal_activePanel == gameObject)
            Game.current.UIModal_activePanel = null;
    }

    protected void SetHeight(int height) {
        GetComponent<RectTransform>().SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
    }

    /// <summary>
    /// One button per prefab under Resources/folder: clicking it calls ButtonOnClick with the
    /// prefab's path and selects it. Staff prefabs with a hiring limit show their count against it.
    /// </summary>
    protected void BuildButtonsFromFolder(string folder) {
        foreach (GameObject prefab in Resources.LoadAll<GameObject>(folder)) {
            Prefab asset = prefab.GetComponent<Prefab>();
            string path = asset != null ? asset.path : folder + "/" + prefab.name;
            PlaceableObject placeable = prefab.GetComponent<PlaceableObject>();
            BaseAgent agent = prefab.GetComponent<BaseAgent>();
            // Only agents that are hired (and so can be fired) are offered; passengers and
            // laborers come by themselves.
            if (agent != null && !agent.canBeFired)
                continue;

            var button = Instantiate(prefabButton).GetComponent<Button>();
            button.transform.SetParent(ContentContainer.transform, false);
            button.name = prefab.name;
            button.GetComponentInChildren<Text>().text = prefab.name;
            Sprite icon = placeable != null ? placeable.IconSprite : (agent != null ? agent.IconSprite : null);
            if (icon != null)
                button.GetComponent<Image>().sprite = icon;

            var modalButton = button.GetComponent<UIModalButton>();
            modalButton.prefab = prefab;
            modalButton.prefab_path = path;
            if (prefab.GetComponent<Administrator>() != null)
                modalButton.MaxAllowed = prefab.GetComponent<Administrator>().MaxAllowed;

            button.onClick.AddListener(() => {
                ButtonOnClick(path);
                SetSelectedButton(button);
            });
            _buttons.Add(button);
        }
        ApplyFilter();
    }

    void ApplyFilter() {
        foreach (var button in _buttons) {
            var modalButton = button.GetComponent<UIModalButton>();
            PlaceableObject placeable = (modalButton == null || modalButton.prefab == null) ? null : modalButton.prefab.GetComponent<PlaceableObject>();
            if (placeable == null)
                continue;
            bool visible = Properties_Yes.Count == 0 || Properties_Yes.Exists(placeable.ContainsProperty);
            if (Properties_No.Exists(placeable.ContainsProperty))
                visible = false;
            button.gameObject.SetActive(visible);
        }
    }
}
