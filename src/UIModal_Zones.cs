using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TerrainTools;

// Allows player to paint zones; the zones' counterpart of UIModal_Tileset.
public class UIModal_Zones : UIModal {
    private GameMap _map;
    private bool zonesVisible = true;
    private GameObject zoneTextLayer;

    private void Start () {
        _map = Game.Instance().Map();
        foreach (ZoneTool zone in _map._terrainTools.Values.OfType<ZoneTool>())
        {
            // Copied per loop so each click handler keeps its own tool.
            var tool = zone;
            var button = Instantiate(prefabButton).GetComponent<Button>();
            button.transform.SetParent(ContentContainer.transform, false);
            if (tool.icon != null)
                button.GetComponent<Image>().sprite = tool.icon;
            button.GetComponentInChildren<Text>().text = tool.name;
            button.name = tool.name;
            button.onClick.AddListener(() => {
                // The brush is drawn by TerrainToolMouse, one of the default controllers.
                Game.current.ui.EnableDefault();
                _map.SetDrawObject(tool);
                SetSelectedButton(button);
            });

            _buttons.Add(button);
            button.gameObject.GetComponent<UIModalButton>().tool = tool;
        }
        SetButtonState();
    }

    /// <summary>
    /// Zone types that already have their maximum number of zones are disabled; the brush of one
    /// that just reached it is put down. Called again after every zone draw or erase.
    /// </summary>
    public override void SetButtonState()
    {
        foreach (var button in _buttons)
        {
            var tool = (ZoneTool)button.gameObject.GetComponent<UIModalButton>().tool;
            if (tool.ZoneTypeMaximum > 0 && Zone.FindByType(tool.zone_type).Count >= tool.ZoneTypeMaximum)
            {
                if (Game.current.Map().activeTool == tool)
                    Game.current.Map().SetDrawObject(null);
                SetButtonDisabled(button);
            }
            else
            {
                SetButtonEnabled(button);
            }
        }
    }

    /// <summary>
    /// Shows or hides the zone tiles and their name labels.
    /// </summary>
    public void ToggleZoneDisplay()
    {
        zonesVisible = !zonesVisible;
        Game.current.Map().layers[Zone.LAYER].gameObject.SetActive(zonesVisible);
        // Found while still active, since Find skips inactive objects.
        if (zoneTextLayer == null)
            zoneTextLayer = GameObject.Find("Zone Text Layer");
        if (zoneTextLayer != null)
            zoneTextLayer.SetActive(zonesVisible);
    }
}
