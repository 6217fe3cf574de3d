using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The research panel: a button for each tech tree level of the map, showing its progress, status
/// and missing requirements; a click queues the level for research.
/// </summary>
public class UIModal_Research : UIModal
{
    private Dictionary<Button, TechTreeLevel> levels = new Dictionary<Button, TechTreeLevel>();

    void Awake()
    {
        foreach (TechTreeLevel level in Game.current.Map().TechTreeLevels)
        {
            BuildLevelButton(level);
        }
    }

    void BuildLevelButton(TechTreeLevel level)
    {
        var button = Instantiate(prefabButton).GetComponent<Button>();
        button.transform.SetParent(ContentContainer.transform, false);
        button.name = level.config.friendly_name;
        button.onClick.AddListener(() => {
            level.BeginResearch();
            SetButtonState();
        });
        levels.Add(button, level);
        _buttons.Add(button);
    }

    /// <summary>
    /// Only a level that can be researched now is enabled. The requirements are listed while the
    /// level is unavailable.
    /// </summary>
    public override void SetButtonState()
    {
        foreach (var button in _buttons)
        {
            TechTreeLevel level = levels[button];
            button.GetComponentInChildren<Text>().text = level.config.friendly_name + "\n" + level.CompletionPercent.ToString("P0");
            var modalButton = button.GetComponent<UIModalButton>();
            modalButton.override_heading = level.config.friendly_name;
            modalButton.override_subheading = level.StatusDescriptor();
            modalButton.override_othertext = level.config.Description;
            if (level.Status == TechTreeLevel.TechLevelStatus.Unavailable)
            {
                modalButton.override_othertext += "\n" + level.FormattedRequirements();
            }

            if (level.Status == TechTreeLevel.TechLevelStatus.Available)
                SetButtonEnabled(button);
            else
                SetButtonDisabled(button);
        }
    }

    /// <summary>
    /// Research moves on with the clock, so the buttons are refreshed every frame.
    /// </summary>
    public override void Update()
    {
        SetButtonState();
    }
}
