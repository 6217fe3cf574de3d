/*
 * Drives a ghost object that follows the mouse until the player places it. SetActiveObject records
 * a pool path, disposes any current ghost and fetches a new one through CreateObject. Each frame,
 * Update snaps the ghost to the grid and handles rotation. When its cell or facing changes, it
 * revalidates and tints the ghost and tile indicator. A left click on a valid spot commits the
 * ghost as a ConstructionProject, then either stops or fetches the next object. OnDisable discards
 * any ghost still held.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;
using EventSystem = UnityEngine.EventSystems.EventSystem;

public class ObjectPlacementMouseController : MonoBehaviour
{
    /// <summary>
    /// Pale tints go on the object itself; the stronger ones go on the tile indicator.
    /// </summary>
    readonly Color validColor = new Color(0.5f, 1f, 0.5f, 0.9f);
    readonly Color invalidColor = new Color(1f, 0.5f, 0.5f, 0.6f);
    readonly Color validColor2 = new Color(0f, 1f, 0f, 0.7f);
    readonly Color invalidColor2 = new Color(1f, 0f, 0f, 0.7f);

    private RaycastHit hit;
    private Game _game;
    private bool validPlacement = false;
    private GameObject obj = null;
    private string objectPath;
    private PlaceableObject.Orientation objectOrientation = PlaceableObject.Orientation.Front;
    private Color objColor;
    private PlaceableObject placeableObject;
    private SpriteRenderer objRenderer;
    private List<SpriteRenderer> renderers;
    private PlacementIndicator PlacementInd;
    public bool oneAndDone = false;
    private NetworkAttachable na;
    private Prefab prefab;
    /// <summary>
    /// The last snapped cell, which is also where a newly created ghost appears, so the next object
    /// starts under the cursor.
    /// </summary>
    private Vector3 lastSetPosition;
    private bool requiresValidation = true;
    /// <summary>
    /// Counted down with unscaled time, so it still runs when the game's time scale is zero; it
    /// stops decreasing once below zero.
    /// </summary>
    private float placement_timer = 0f;
    Runway upgradingRunway;

    private void Awake()
    {
        _game = Game.current;
    }

    void OnEnable()
    {
        PlacementInd = _game._PlacementIndicator;
        oneAndDone = false;
    }

    void OnDisable()
    {
        upgradingRunway = null;
        objectOrientation = PlaceableObject.Orientation.Front;
        PlacementInd.enabled = false;
        DestroyActiveObject();
    }
    
    void Update()
    {
        if (placement_timer >= 0f)
        {
            placement_timer -= Time.unscaledDeltaTime;
        }

        if (obj != null)
        {
            RaycastHit hit;

            // If the pointer is over UI or the raycast misses, the ghost and indicator are hidden
            // instead.
            if (!EventSystem.current.IsPointerOverGameObject() && Util.Raycast3D(out hit, 256))
            {
                obj.SetActive(true);

                Vector2 position = Vector2.zero;
                // Subtracting the offset between the renderer centre and the transform puts the
                // cursor on the sprite's centre rather than its pivot.
                Vector3 offset = placeableObject.renderer.bounds.center - placeableObject.transform.position;

                position = (Vector2)(Camera.main.ScreenToWorldPoint(Input.mousePosition) - offset);
                // Flooring snaps to whole cells. For larger grids the remainder is removed, e.g.
                // snap size 2 turns 7 into 6.
                position.x = Mathf.Floor(position.x);
                position.y = Mathf.Floor(position.y);

                if (placeableObject.snapToGridSize != 1)
                {
                    position.x -= (position.x % placeableObject.snapToGridSize);
                    position.y -= (position.y % placeableObject.snapToGridSize);
                }

                // Work happens only when the cell changes: the ghost is moved, validation is
                // flagged, and network endpoints are rebuilt for the new spot.
                if (lastSetPosition.x != position.x || lastSetPosition.y != position.y)
                {
                    requiresValidation = true;
                    Vector3 newPosition = position;
                    obj.transform.position = newPosition;

                    lastSetPosition = newPosition;

                    if (na != null)
                    {
                        na.endpoints.Clear();
                        na.CreateEndpoints();
                        Game.current.ui.utilityController.ShowPrettyObjectEndpoints(na);
                    }
                }

                // Rotation by R or the middle button is stored in objectOrientation, so the next
                // ghost created keeps the same facing.
                if (Input.GetKeyDown(KeyCode.R) || Input.GetMouseButtonDown(2))
                {                    
                    placeableObject.Rotate();
                    objectOrientation = placeableObject.facing;
                    requiresValidation = true;
                    AkSoundEngine.PostEvent("GUI_Rotate", Game.current.gameObject);

                    if (na != null)
                    {
                        na.endpoints.Clear();
                        na.CreateEndpoints();
                        Game.current.ui.utilityController.ShowPrettyObjectEndpoints(na);
                    }
                }

                // Validation runs once per change, not every frame.
                if (requiresValidation)
                {
                    requiresValidation = false;

                    if (placeableObject.ValidatePlacement())
                    {
                        validPlacement = true;
                        obj.GetComponent<DepthSortByY>().SetColor(validColor);
                        PlacementInd.SetColor(validColor2);
                    }
                    else
                    {
                        validPlacement = false;
                        obj.GetComponent<DepthSortByY>().SetColor(invalidColor);
                        PlacementInd.SetColor(invalidColor2);
                    }

                    PlacementInd.enabled = true;
                    PlacementInd.RunAuto = false;

                    PlacementInd.SetIndicator(placeableObject.CoveredGameTiles());


                    // Errors are held back for 0.35 seconds after a placement. Since this runs
                    // only during a validation pass, they show on the next change after the timer
                    // runs out.
                    if (placement_timer <= 0f)
                    {
                        DisplayErrors();
                    }
                }

                if (Input.GetMouseButtonDown(0))
                {
                    if (validPlacement)
                    {
                        // The ghost leaves the Atmosphere layer and its planning tint before being
                        // committed.
                        obj.GetComponent<DepthSortByY>().SetSortingLayerName("Entities");
                        obj.GetComponent<DepthSortByY>().SetColor(objColor);

                        prefab.commitable = true;
                        placeableObject.OnValidPlacement(false);

                        Game.current.ConstructionProjects.Add(new ConstructionProject(placeableObject));

                        EventManager.TriggerEvent(GetType().Name + "::" + obj.name + "::OnPlacement");

                        // Clearing obj hands the placed object over, so DestroyActiveObject and
                        // OnDisable no longer return it to the pool.
                        obj = null;

                        if (oneAndDone)
                        {
                            oneAndDone = false;
                            UIModal.SetSelectedButton(null);
                        }

                        else
                        {
                            CreateObject();
                            placement_timer = 0.35f;
                        }
                    }

                    else
                    {
                        placeableObject.OnInvalidPlacement();
                    }
                }
            }
            else
            {
                PlacementInd.enabled = false;
                obj.SetActive(false);

                if (na != null)
                {
                    Game.current.ui.utilityController.HideVisualEndpoints();
                }
            }
        }
        else
        {
            PlacementInd.enabled = false;
        }
    }

    /// <summary>
    /// The hover box opens only when errors exist, but its texts are set either way. Each error is
    /// written on its own line, prefixed with a dash.
    /// </summary>
    public void DisplayErrors()
    {
        if (placeableObject.Errors.Count > 0)
        {
            _game.ui.HoverBox.Activate(gameObject);   
        }
        else
        {
            _game.ui.HoverBox.Deactivate(gameObject);
        }

        _game.ui.HoverBox.Heading = "Invalid Placement";
        _game.ui.HoverBox.SubHeading = "Errors:";

        string messages = string.Empty;
        foreach(string message in placeableObject.Errors)
        {
            messages += "-" + message + "\n";
        }

        _game.ui.HoverBox.OtherText = messages;
    }

    /// <summary>Set the object to be created upon input.</summary>
    /// <param name="path">The path to the object to be created.
    /// For example: 'Prefabs/StaticObjects/Aircraft/' + 'Aircraft'</param>
    public void SetActiveObject(string path)
    {
        objectPath = path;

        DestroyActiveObject();
        CreateObject();
        
        // The event name is built after CreateObject, so it uses the new object's name.
        EventManager.TriggerEvent(GetType().Name + "::" + obj.name);
    }

    public void DestroyActiveObject()
    {
        _game.ui.HoverBox.Deactivate(gameObject);

        if (obj != null)
        {
            ObjectPool.current.Dispose(obj);
            obj = null;
        }
    }

    public void SetUpgradeRunway(Runway runway)
    {
        upgradingRunway = runway;
    }

    /// <summary>
    /// Fetches the pooled object for objectPath at the last snapped cell and marks it for
    /// validation on the next Update. It keeps the prefab from committing and marks the object as
    /// Planned. The stored facing is applied, and a runway upgrade receives the runway set through
    /// SetUpgradeRunway.
    /// </summary>
    public void CreateObject()
    {
        obj = ObjectPool.current.Fetch(objectPath);
        obj.transform.position = lastSetPosition;
        requiresValidation = true;

        placeableObject = obj.GetComponent<PlaceableObject>();
        prefab = obj.GetComponent<Prefab>();

        if (prefab != null)
        {
            prefab.commitable = false; 
        }

        obj.GetComponent<SpriteRenderer>().sortingLayerName = "Atmosphere";
        obj.GetComponent<DepthSortByY>().SetSortingLayerName("Atmosphere");

        objColor = Color.white;

        placeableObject.SetConstructionState(PlaceableObject.ConstructionState.Planned);
        placeableObject.SetFacing(objectOrientation);

        if (placeableObject.ContainsProperty(PlaceableObject.GroupType.RunwayUpgrade))
        {
            if (placeableObject.GetComponent<RunwayUpgrade>() != null)
            {
                placeableObject.GetComponent<RunwayUpgrade>().runway = upgradingRunway;
            }
        }

        na = obj.GetComponent<NetworkAttachable>();
    }

}
