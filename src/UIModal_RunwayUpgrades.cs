/*
 * A modal listing runway upgrade buttons built from the RunwayUpgrades folder. Picking one hands
 * the runway and the chosen path to the object placement controller. ShowModal(runway) sets the
 * runway before the modal opens, since SetButtonState reads it.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

public class UIModal_RunwayUpgrades : UIModal {
	ObjectPlacementMouseController controller;
    Runway runway;
    List<string> upgrades = new List<string>();

	void Start () {
	    // This could be cleaner...
		controller = Game.current.ui.gameObject.GetComponent<ObjectPlacementMouseController>();
		BuildButtonsFromFolder("RunwayUpgrades");
	}

    /// <summary>
    /// A button is disabled when its tech requirements are not met, or when its upgrade is already
    /// installed and marked unique. Installed non-unique upgrades and buttons without a prefab stay
    /// enabled. Enabled runway lights count as an installed "Runway Lights" upgrade.
    /// </summary>
    public override void SetButtonState() {
        upgrades.Clear();
        foreach (var upgrade in runway.upgrades) {
            upgrades.Add(upgrade.name);
        }
        if (runway.lightsEnabled) {
            upgrades.Add("Runway Lights");
        }
        // This could be cleaner...

        foreach (var button in _buttons) {
            var pathButton = button.gameObject.GetComponent<UIModalButton>();
            var prefab = pathButton.prefab;

            if (prefab != null) {
                var tech = prefab.GetComponent<TechTreeRequirements>();
                if (tech != null && !tech.MeetsTechRequirements()) {
                    UIModal.SetButtonDisabled(button);
                }
                else if (upgrades.Contains(prefab.name)) {
                    var upgradeButton = prefab.GetComponent<RunwayUpgrade>();
                    if (upgradeButton.isUnique) {
                        UIModal.SetButtonDisabled(button);
                    }
                    else {
                        UIModal.SetButtonEnabled(button);
                    }
                }
                else {
                    UIModal.SetButtonEnabled(button);
                }
            } else {
                UIModal.SetButtonEnabled(button);
            }
        }
    }
	//For when the modal is opened
    public void ShowModal(Runway _runway)
    {
        runway = _runway;
        ShowModal();
    }

    /// <summary>
    /// Closing the modal drops any object still being placed.
    /// </summary>
    protected override void OnDisable() {
        controller.DestroyActiveObject();
        base.OnDisable();
    }

	public override void ButtonOnClick(string path)
    {
		Game.current.ui.EnableExclusive<ObjectPlacementMouseController>();

        // Lights and ILS placements are flagged oneAndDone before the runway and the object are
        // set.
        if (path.Contains("Lights") || path.Contains("ILS")) controller.oneAndDone = true;
		
		controller.SetUpgradeRunway(runway);
		controller.SetActiveObject(path);
	}


}
