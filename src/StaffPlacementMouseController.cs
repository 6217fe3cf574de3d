/*
 * Places staff agents. A pooled preview object is fetched for a prefab path and snapped each frame
 * to the centre of the cell under the mouse. The cell is then checked for being walkable, having
 * no pending construction and being affordable outside sandbox mode, and any errors appear in the
 * hover box. A valid click charges the price, sends OnSpawn, leaves the object in the world and
 * fetches a fresh preview. lastValidatedPosition is the state shared with Validate, and zero means
 * that nothing has been validated yet.
 */
using System.Collections.Generic;
using UnityEngine;
using Agent;

public class StaffPlacementMouseController : MonoBehaviour
{
    RaycastHit hit;
    Game _game;
    bool validPlacement;
    GameObject obj;
    string objectPath;
    Color objColor;
    Color validColor2 = new Color(0, 1, 0, 0.8f);
    Color invalidColor2 = new Color(1, 0, 0, 0.8f);
    BaseAgent agent;
    Vector2 lastValidatedPosition = Vector2.zero;
    Renderer objRenderer;
    PlacementIndicator PlacementInd;

    List<string> errors = new List<string>();

    void Awake()
    {
        _game = Game.current;
        PlacementInd = Game.current._PlacementIndicator;
    }

    /// <summary>
    /// Skipped during shutdown, when the indicator and pool may already be gone.
    /// </summary>
    void OnDisable()
    {
        if(Game.isQuitting)
            return;
        PlacementInd.enabled = false;
        DestroyActiveObject();
    }

    void Update()
    {
        if(obj != null)
        {
            PlacementInd.enabled = true;
            PlacementInd.SetSize(new Vector2(1, 1));
            PlacementInd.RunAuto = false;

            RaycastHit hit;

            if(!UnityEngine.EventSystems.EventSystem.current.IsPointerOverGameObject() && Util.Raycast3D(out hit, 256))
            {
                obj.GetComponentInChildren<Renderer>().enabled = true;

                Vector3 mouseInWorldCoords = Camera.main.GamePosition();
                PlacementInd.SetIndicator(mouseInWorldCoords);
                // Snaps to the cell centre, so 3.7 becomes 3.5. Snapped values always end in .5
                // and can never equal the zero reset value.
                mouseInWorldCoords.x = Mathf.Floor(mouseInWorldCoords.x) + 0.5f;
                mouseInWorldCoords.y = Mathf.Floor(mouseInWorldCoords.y) + 0.5f;
                obj.transform.position = mouseInWorldCoords;

                // Validates when the snapped cell changes or after a placement, and also sets
                // lastValidatedPosition, which Validate reads.
                if(lastValidatedPosition != (Vector2)mouseInWorldCoords)
                {
                    lastValidatedPosition = mouseInWorldCoords;
                    if(Validate())
                    {
                        validPlacement = true;
                        PlacementInd.SetColor(validColor2);
                    }
                    else
                    {
                        validPlacement = false;
                        PlacementInd.SetColor(invalidColor2);
                    }
                    DisplayErrors();
                }

                if(Input.GetMouseButtonDown(0))
                {
                    if(validPlacement)
                    {
                        Game.current._money.ChangeBalance(agent.CreatePrice, "雇佣工作人员");
                        // Zero forces the new preview to be validated next frame even though it
                        // sits on the same cell.
                        lastValidatedPosition = Vector2.zero;
                        agent.gameObject.SendMessage("OnSpawn", SendMessageOptions.DontRequireReceiver);
                        objRenderer.sortingLayerName = "Entities";

                        // Once an Administrator type reaches its MaxAllowed count, no new preview
                        // is fetched and placement ends. The placed object stays in the world
                        // because obj is only cleared, not disposed.
                        if(obj.GetComponent<Administrator>() != null && Administrator.GetCount(obj.gameObject.name, false) >= obj.GetComponent<Administrator>().MaxAllowed)
                        {
                            obj = null;
                        }
                        else
                        {
                            obj = null;
                            CreateObject();
                            obj.transform.position = mouseInWorldCoords;

                            AkSoundEngine.PostEvent("OBJ_Place_Generic", _game.gameObject);
                        }
                    }
                    else
                    {
                        AkSoundEngine.PostEvent("GUI_Placement_Invalid", _game.gameObject);
                    }
                }
            }
            else
            {
                PlacementInd.enabled = false;
                obj.GetComponentInChildren<Renderer>().enabled = false;
            }
        }
        else
        {
            PlacementInd.enabled = false;
        }
    }

    /// <summary>
    /// Hides the hover box when there are no errors; otherwise it lists each error on its own line.
    /// </summary>
    public void DisplayErrors()
    {
        if(errors == null || errors.Count == 0)
        {
            _game.ui.HoverBox.Deactivate(gameObject);
            return;
        }
        string prepTxt = string.Empty;
        foreach(string c in errors)
        {
            prepTxt += c + "\n";
        }

        _game.ui.HoverBox.Activate(gameObject);
        _game.ui.HoverBox.Heading = "Invalid Placement";
        _game.ui.HoverBox.SubHeading = "Errors:";
        _game.ui.HoverBox.OtherText = prepTxt;
    }

    /// <summary>
    /// Checks run in order and stop at the first failure, so errors holds at most one entry. The
    /// position comes from lastValidatedPosition, which must be set before the call.
    /// </summary>
    public bool Validate()
    {
        errors.Clear();
        Vector2 testPos = lastValidatedPosition;
        if(!Game.current.Map().IsProperty(Cell.Property.Walkable, Game.current.WorldToGameCoords(testPos)))
        {
            errors.Add("被墙壁阻挡。");
            return false;
        }

        if(Game.current.Map().IsProperty(Cell.Property.PendingConstruction, Game.current.WorldToGameCoords(testPos)))
        {
            errors.Add("被待定建筑阻挡。");
            return false;
        }

        if(!_game.isSandbox)
        {
            if(_game._money.current_balance + agent.CreatePrice < 0)
            {
                errors.Add("金钱不足。");
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Disposes any previous preview and clears the position so the first frame validates the new
    /// one.
    /// </summary>
    public void SetActiveObject(string path)
    {
        objectPath = path;
        lastValidatedPosition = Vector2.zero;
        DestroyActiveObject();
        CreateObject();
    }

    public void DestroyActiveObject()
    {
        _game.ui.HoverBox.Deactivate(gameObject);
        if(obj != null)
        {
            ObjectPool.current.Dispose(obj);
            obj = null;
        }
    }

    public void CreateObject()
    {
        obj = ObjectPool.current.Fetch(objectPath, false, null);
        agent = obj.GetComponent<BaseAgent>();
        objRenderer = obj.GetComponentInChildren<Renderer>();
        // Draws the preview above other entities; on placement it is moved to the Entities layer.
        objRenderer.sortingLayerName = "Atmosphere";
        objRenderer.sortingOrder = 1000;
    }
}
