/*
 * Creates a button for each user-visible terrain tool in the map. Clicks go either to road
 * placement or to the map's draw object. Every frame, Update re-checks whether each tool's
 * requirements are met and sets that button's interactable flag.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

// Allows player to build new airport tiles.
public class UIModal_Tileset : UIModal {
    private GameMap _map;

	private void Awake () {
        _map = Game.Instance().Map();
        // The list is replaced in Awake, before Start adds buttons to it.
        _buttons = new List<UnityEngine.UI.Button>();
	}

    public override void Update()
    {
        base.Update();
        foreach(var button in _buttons)
        {
            // Start assigns each button's tool, and Start runs before the first Update, so the
            // tool is set by the time this reads it.
            button.interactable = button.gameObject.GetComponent<UIModalButton>().tool.config.RequirementsMet();
        }
    }
    
    private void Start () {
        var i = 0;
        foreach (TerrainTools.TerrainTool terrain in _map._terrainTools.Values)
        {
            if (terrain.userVisible)
            {
				// Copies are taken per iteration so each listener keeps its own index and name,
				// rather than sharing the outer counter i.
				var j = i;
                var name = terrain.name;

                var button = Instantiate(prefabButton).GetComponent<Button>();
                button.transform.SetParent(ContentContainer.transform, false);
                button.GetComponent<Image>().sprite = terrain.icon;
                button.GetComponentInChildren<Text>().text = terrain.name;
                button.name = terrain.name;
                button.onClick.AddListener(() => {
                    OnClick(j, name);
                    SetSelectedButton(button);
                });

                _buttons.Add(button);
                i++;
                button.gameObject.GetComponent<UIModalButton>().tool = terrain;
            }
        }
	}

    private void OnClick(int index, string name)
    {
        // Matching is by substring, in this order: a name containing "Road" selects the one-way
        // road type, a name containing "Taxiway" selects taxi, and any other name becomes the
        // map's draw object.
        if (name.Contains("Road"))
        {
            OnClickRoad("1way-road");
            return;
        }
        if(name.Contains("Taxiway"))
        {
            OnClickRoad("taxi");
            return;
        }

        _map.SetDrawObject(_map.GetTerrainTool(name));
    }

    private void OnClickRoad(string name)
    {
        // Enables only the placement indicator and the road controller, then tells the road
        // controller which type to place.
        Game.current.ui.EnableSpecific(typeof(PlacementIndicator), typeof(RoadPlacementController));
        Game.current.ui.GetComponent<RoadPlacementController>().SetType(name);
    }
	
}
