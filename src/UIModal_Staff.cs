/*
 * Builds staff buttons from the "Staff" folder in Awake. A click enables only
 * StaffPlacementMouseController and gives it the button's path, and disabling the modal discards
 * any staff object the controller still holds before the base cleanup.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class UIModal_Staff : UIModal {

    private StaffPlacementMouseController controller;

    private void Awake()
    {
        controller = Game.current.ui.gameObject.GetComponent<StaffPlacementMouseController>();
        BuildButtonsFromFolder("Staff");
    }

    public override void ButtonOnClick(string path)
    {
        Game.current.ui.EnableExclusive<StaffPlacementMouseController>();
        controller.SetActiveObject(path);
    }
    protected override void OnDisable()
    {
        controller.DestroyActiveObject();
        base.OnDisable();
    }
}
