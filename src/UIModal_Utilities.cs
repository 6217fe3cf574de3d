using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

// Allows player to lay and remove the underground baggage conveyors, and shows the conveyor
// endpoints of an object being placed (UIManager.utilityController).
public class UIModal_Utilities : UIModal
{
    public GameObject toggleUnderground;
    public Sprite endpointSprite;
    public Color producerColor = new Color(0f, 1f, 0f, 0.8f);
    public Color consumerColor = new Color(1f, 0.6f, 0f, 0.8f);

    private bool building = true;
    private List<GameObject> endpointMarkers = new List<GameObject>();

    void Start()
    {
        AddButton("Conveyor Belt", true, "Click & drag to lay underground conveyor belts from ticketing desks to routing stations and carousels.");
        AddButton("Remove Conveyor", false, "Click & drag over conveyor belts to dismantle them.");

        // The switch and the underground view follow each other, whichever of them changes.
        var toggle = toggleUnderground.GetComponent<Toggle>();
        toggle.isOn = UndergroundLayer.isActive;
        toggle.onValueChanged.AddListener(v => UndergroundLayer.isActive = v);
        UndergroundLayer.onToggle += v => toggle.isOn = v;
    }

    private void AddButton(string name, bool build, string description)
    {
        var button = Instantiate(prefabButton).GetComponent<Button>();
        button.transform.SetParent(ContentContainer.transform, false);
        button.name = name;
        button.GetComponentInChildren<Text>().text = name;
        button.onClick.AddListener(() => {
            building = build;
            // Only the indicator reads the mouse while conveyors are drawn; this panel commits the
            // drag. Conveyors run underground, so that view is switched on.
            Game.current.ui.EnableExclusive<PlacementIndicator>();
            Game.current._PlacementIndicator.OnlyStraightLines = true;
            UndergroundLayer.isActive = true;
            SetSelectedButton(button);
        });
        _buttons.Add(button);
        var btn = button.GetComponent<UIModalButton>();
        btn.override_heading = name;
        btn.override_othertext = description;
    }

    public override void Update()
    {
        base.Update();
        PlacementIndicator indicator = Game.current._PlacementIndicator;
        // Another tool took the mouse, or none of this panel's buttons is selected.
        if (SelectedButton == null || !_buttons.Contains(SelectedButton) || !indicator.enabled)
            return;

        Vector2 gamePos = Camera.main.GamePosition();
        if (!indicator.dragging)
        {
            if (Input.GetMouseButtonDown(0) && !EventSystem.current.IsPointerOverGameObject())
                indicator.SetDragStart(gamePos);
            return;
        }

        // A right click cancels the drag.
        if (Input.GetMouseButtonDown(1))
        {
            indicator.Reset();
            return;
        }

        indicator.SetDragEnd(gamePos);
        if (Input.GetMouseButtonUp(0))
        {
            List<Vector2> positions = indicator.CoveredGameCoords();
            indicator.SetDrag(false);
            Draw(positions);
        }
    }

    /// <summary>
    /// Queues a conveyor project over the dragged tiles: new conveyor on the tiles that have none,
    /// or dismantling of the tiles that have one.
    /// </summary>
    private void Draw(List<Vector2> positions)
    {
        if (building)
        {
            if (!Game.current.c2.validateDrawCommand(positions))
            {
                SFX.PlayErrorSound();
                return;
            }
            positions = new List<Vector2>(Game.current.c2.mergePositions);
        }
        else
        {
            List<Vector2> existing = Game.current.c2.VectorList;
            positions = positions.FindAll(p => existing.Contains(p));
        }

        if (positions.Count > 0)
            Game.current.ConstructionProjects.Add(new ConstructionProject(positions, building));
    }

    /// <summary>
    /// Marks the producer and consumer endpoints of an object while it is placed. The markers are
    /// children of the object, so they move and vanish with it.
    /// </summary>
    public void ShowPrettyObjectEndpoints(NetworkAttachable na)
    {
        HideVisualEndpoints();
        foreach (NetworkAttachable.Endpoint endpoint in na.endpoints)
        {
            var marker = new GameObject("Endpoint Marker");
            marker.transform.SetParent(na.transform, true);
            marker.transform.position = new Vector3(endpoint.position.x, endpoint.position.y, na.transform.position.z - 0.1f);
            var sprite = marker.AddComponent<SpriteRenderer>();
            sprite.sprite = endpointSprite;
            sprite.color = endpoint.isConsumer ? consumerColor : producerColor;
            sprite.sortingLayerName = "Atmosphere";
            endpointMarkers.Add(marker);
        }
    }

    public void HideVisualEndpoints()
    {
        foreach (GameObject marker in endpointMarkers)
        {
            if (marker != null)
                Destroy(marker);
        }
        endpointMarkers.Clear();
    }
}
