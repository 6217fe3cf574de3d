/*
 * Builds placement buttons from the "Placeable" folder. A click makes
 * ObjectPlacementMouseController the only enabled controller and hands it the button's path.
 * Before the base OnEnable runs, the tutorial flag adds the tutorial-visible group; with both
 * filter lists still empty, runway upgrades are excluded. Disabling the modal discards any object
 * the controller still holds.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

// Allows player to place objects at the airport.
public class UIModal_Objects : UIModal
{
    private Game _game;
    private ObjectPlacementMouseController controller;

    void Start ()
    {
        _game = Game.Instance();
        controller = _game.ui.gameObject.GetComponent<ObjectPlacementMouseController>();
        BuildButtonsFromFolder("Placeable");
	}

    protected override void OnEnable()
    {
        if (Util.LOAD_FLAG_TUTORIAL)
        {
            Properties_Yes.Add(PlaceableObject.GroupType.TutorialVisible);
        }
        if(Properties_Yes.Count == 0 && Properties_No.Count == 0)
        {
            Properties_No.Add(PlaceableObject.GroupType.RunwayUpgrade);
        }
        base.OnEnable();
    }
    protected override void OnDisable()
    {
        controller.DestroyActiveObject();
        base.OnDisable();
    }

    public override void ButtonOnClick(string path)
    {
        _game.ui.EnableExclusive<ObjectPlacementMouseController>();
        controller.SetActiveObject(path);
    }
}
