/*
 * Builds three buttons, each showing one TilePropertyDisplay overlay: secure area, environment
 * effect and info effect. A click shows the overlay and selects the button. It then stores
 * HideEverything as that button's OnDisableAction, so the overlay can be cleared from the button
 * later. Each button has its own listener, so the path-based click handler does nothing.
 * SetButtonState enables every built button, and showing the modal sets its height to 250.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class UIModal_Reports : UIModal
{

    private Game _game;

    void Start()
    {
        _game = Game.Instance();
        BuildSecureAreaReportButton();
        BuildEnvironmentReportButton();
        BuildInfoReportButton();
    }

    public override void ShowModal()
    {
        base.ShowModal();
        SetHeight(250);
    }

    /// <summary>
    /// Empty because each report button wires its own onClick listener instead of going through a
    /// path.
    /// </summary>
    public override void ButtonOnClick(string path)
    {
        // Nothing.
    }
    
    /// <summary>
    /// Creates the button from prefabButton under ContentContainer, sets its label, sprite,
    /// listener and tooltip, then adds it to _buttons so SetButtonState reaches it.
    /// </summary>
    public void BuildSecureAreaReportButton()
    {
        var obj = Instantiate(prefabButton).gameObject;
        var button = obj.GetComponent<Button>();
        button.transform.SetParent(ContentContainer.transform, false);
        button.GetComponentInChildren<Text>().text = "安全区";
        button.gameObject.GetComponent<Image>().sprite = SpriteManager.Get("UIButton_Report");
        // Shows the overlay, marks this button as selected, then registers HideEverything on this
        // button's UIModalButton.
        button.onClick.AddListener(() => {
            TilePropertyDisplay.instance.ShowDebug(TilePropertyDisplay.SECURE);
            SetSelectedButton(button);
            button.gameObject.GetComponent<UIModalButton>().OnDisableAction = TilePropertyDisplay.instance.HideEverything;
        });
        // Tooltip:
        button.name = "安全区";
        var modalButton = button.GetComponent<UIModalButton>();
        modalButton.override_heading = "安全区";
        modalButton.override_othertext = "将你机场的安全区可视化。";
        _buttons.Add(button);
    }

    /// <summary>
    /// Same steps as the secure area button, with the environment-effect overlay and the enviro
    /// sprite.
    /// </summary>
    public void BuildEnvironmentReportButton()
    {
        var obj = Instantiate(prefabButton).gameObject;
        var button = obj.GetComponent<Button>();
        button.transform.SetParent(ContentContainer.transform, false);
        button.GetComponentInChildren<Text>().text = "Env.热图";
        button.gameObject.GetComponent<Image>().sprite = SpriteManager.Get("UIButton_Enviro");
        button.onClick.AddListener(() => {
            TilePropertyDisplay.instance.ShowDebug(TilePropertyDisplay.ENVIRONMENT_EFFECT);
            SetSelectedButton(button);
            button.gameObject.GetComponent<UIModalButton>().OnDisableAction = TilePropertyDisplay.instance.HideEverything;
        });
        // Tooltip:
        button.name = "Env.热图";
        var modalButton = button.GetComponent<UIModalButton>();
        modalButton.override_heading = "环境热图";
        modalButton.override_othertext = "将植被，装饰以及乘客身上的不卫生物品可视化。";
        _buttons.Add(button);
    }

    /// <summary>
    /// Same steps again, with the info-effect overlay and the info sprite.
    /// </summary>
    public void BuildInfoReportButton()
    {
        var obj = Instantiate(prefabButton).gameObject;
        var button = obj.GetComponent<Button>();
        button.transform.SetParent(ContentContainer.transform, false);
        button.GetComponentInChildren<Text>().text = "信息热图";
        button.gameObject.GetComponent<Image>().sprite = SpriteManager.Get("UIButton_Info");
        button.onClick.AddListener(() =>
        {
            TilePropertyDisplay.instance.ShowDebug(TilePropertyDisplay.INFO_EFFECTS);
            SetSelectedButton(button);
            button.gameObject.GetComponent<UIModalButton>().OnDisableAction = TilePropertyDisplay.instance.HideEverything;
        });
        // Tooltip:
        button.name = "信息热图";
        var modalButton = button.GetComponent<UIModalButton>();
        modalButton.override_heading = "信息热图";
        modalButton.override_othertext = "将乘客身上的可识别物品可视化。";
        _buttons.Add(button);
    }

    /// <summary>
    /// Calls SetButtonEnabled on each entry in _buttons, which covers the three buttons built in
    /// Start.
    /// </summary>
    public override void SetButtonState()
    {
        foreach (var button in _buttons)
        {
            SetButtonEnabled(button);
        }
    }
}
