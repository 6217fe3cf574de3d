/*
 * Lets the player drag out a rectangle of road nodes with the shared PlacementIndicator, checks it
 * for cost, straightness and blocking objects, and on mouse release creates hidden RoadNodes that
 * are queued as construction projects. The type "1way-road" uses 2x2 nodes on a 1-unit snap with a
 * rotatable direction and an arrow sprite; every other type uses 10x10 nodes on a 10-unit snap.
 * Update drives the drag: a press sets the start, holding moves the end and revalidates, and
 * release validates once more and builds only if the result is valid. validatedRect caches the
 * last rectangle checked, and both Validations and the argument-less GetBottomLefts read it. Guide
 * lines are tracked in drawnLines so that OnDisable can destroy them.
 */
using System.Collections.Generic;
using UnityEngine;

public class RoadPlacementController : MonoBehaviour
{
    RaycastHit hit;
    Game _game;
    bool validPlacement;
    Rect validatedRect;
    Vector2 nodeSize;
    PlacementIndicator indicator;

    Color validColor = new Color(0, 1, 0, 0.5f);
    Color invalidColor = new Color(1, 0, 0, 0.5f);

    string type = "道路";

    /// <summary>
    /// Static, so one additive particle material is created by the first Awake and shared by every
    /// guide line of every instance.
    /// </summary>
    public static Material additive_mat;

    List<GameObject> drawnLines = new List<GameObject>();

    GameObject arrow;

    /// <summary>
    /// Starts pointing down, which is also the first step of the cycle in ToggleRotation.
    /// </summary>
    Vector2 direction = Vector2.down;

    void Awake()
    {
        _game = Game.current;
        if(additive_mat == null)
        {
            additive_mat = new Material(Shader.Find("Particles/Additive"));
        }
    }

    /// <summary>
    /// Reads indicator before calling OnEnable, so indicator must already have been assigned by an
    /// earlier OnEnable; the closing OnEnable call then applies the new node size to the indicator.
    /// </summary>
    public void SetType(string prefix)
    {
        // Runs while the old type is still set, so an arrow left over from a one-way selection is
        // destroyed; for any other old type DrawArrow returns at once.
        DrawArrow(false);
        type = prefix;
        if(type == "1way-road")
        {
            nodeSize = new Vector2(2, 2);
            indicator.SetSnapToGrid(1);
        }
        else
        {
            nodeSize = new Vector2(10, 10);
            indicator.SetSnapToGrid(10);
        }
        indicator.enabled = true;

        direction = Vector2.down;
        DrawGridLines();
        DrawArrow(false);

        OnEnable();
    }

    /// <summary>
    /// Locks the drag axis for one-way roads only: left and right pass the first flag, up and down
    /// the second, and every other type clears both.
    /// </summary>
    private void SetIndicatorForcedDirection()
    {
        if(type != "1way-road")
        {
            indicator.SetHorzVertOnly(false, false);
        }
        else
        {
            if(direction == Vector2.left)
            {
                indicator.SetHorzVertOnly(true, false);
            }
            else if(direction == Vector2.up)
            {
                indicator.SetHorzVertOnly(false, true);
            }
            else if(direction == Vector2.right)
            {
                indicator.SetHorzVertOnly(true, false);
            }
            else
            {
                indicator.SetHorzVertOnly(false, true);
            }
        }
    }

    /// <summary>
    /// Bound to the R key in Update. Direction steps down, left, up, right and back to down, and
    /// any other value falls through to down; nodeSize is transposed first so the footprint rotates
    /// with it.
    /// </summary>
    private void ToggleRotation()
    {
        if(type == "1way-road")
        {
            indicator.SetSize(nodeSize = nodeSize.Transpose(true));
            if(direction == Vector2.down)
            {
                direction = Vector2.left;
            }
            else if(direction == Vector2.left)
            {
                direction = Vector2.up;
            }
            else if(direction == Vector2.up)
            {
                direction = Vector2.right;
            }
            else
            {
                direction = Vector2.down;
            }
            DrawArrow();
        }
    }

    /// <summary>
    /// Places a single arrow at the centre of the first node cell inside the current drag rect.
    /// Vector2.Angle is unsigned, so downward would also give 90 degrees; adding 180 turns it to
    /// 270. Up gives 90, left 180, right 0. With draw set to false the arrow is created if missing
    /// and then destroyed, so none remains afterwards.
    /// </summary>
    private void DrawArrow(bool draw = true)
    {
        if(type != "1way-road")
        {
            return;
        }
        if(arrow == null)
        {
            arrow = Util.Create3D("New Arrow", Vector2.zero);
        }
        Rect rect = indicator.GetDragRect();
        if(draw == false)
        {
            Destroy(arrow);
            arrow = null;
            return;
        }
        List<Vector2> bottomlefts = GetBottomLefts(rect);
        foreach(Vector2 bottomleft in bottomlefts)
        {
            var center = bottomleft + nodeSize * 0.5f;
            arrow.transform.position = center;
            arrow.GetComponent<SpriteRenderer>().sortingLayerName = "UI";
            if(direction.y < 0) // need to show upsidedown
            {
                arrow.transform.localEulerAngles = new Vector3(0, 0, Vector2.Angle(Vector2.right, direction) + 180);
            }
            else
            {
                arrow.transform.localEulerAngles = new Vector3(0, 0, Vector2.Angle(Vector2.right, direction));
            }
            // Only the first cell is used, so a longer drag still shows one arrow.
            break; // Only create one arrow
        }
    }

    /// <summary>
    /// Each frame reapplies the axis lock, the straight-line mode, and an offset of minus half a
    /// node, for example (-5,-5) for 10x10 nodes, then redraws the arrow. All mouse handling is
    /// skipped while the pointer is over UI.
    /// </summary>
    void Update()
    {
        if(Input.GetKeyDown(KeyCode.R))
        {
            ToggleRotation();
        }
        SetIndicatorForcedDirection();
        indicator.OnlyStraightLines = true;
        indicator.Offset = nodeSize / 2f * -1f;
        DrawArrow(true);
        if(!UnityEngine.EventSystems.EventSystem.current.IsPointerOverGameObject())
        {
            Vector2 gc = Game.current.WorldToGameCoords(Camera.main.ScreenToWorldPoint(Input.mousePosition));
            // After a release disables the indicator, it comes back only on a frame where neither
            // mouse button is held.
            if(!indicator.enabled && !Input.GetMouseButton(0) && !Input.GetMouseButton(1))
            {
                indicator.enabled = true;
                OnEnable();
            }
            else if(!indicator.dragging && Input.GetMouseButtonDown(0))
            {
                indicator.SetDragStart(gc);
            }
            else if(indicator.dragging && Input.GetMouseButton(0) && indicator.enabled)
            {
                indicator.SetDragEnd(gc);
                Validations();
            }
            else if(Input.GetMouseButtonUp(0) && indicator.enabled && indicator.dragging)
            {
                indicator.SetDragEnd(gc);
                Validations();
                indicator.SetDrag(false);

                if(validPlacement)
                {
                    // Builds from validatedRect, which the Validations call just above has set to
                    // the final drag rect.
                    CreateShit();
                }
                else
                {
                    AkSoundEngine.PostEvent("GUI_Placement_Invalid", _game.gameObject);
                }

                // Disables the indicator so no new drag starts until the buttons are released.
                indicator.enabled = false;
            }
            else
            {
                if(indicator.enabled)
                    Validations(true);
            }
        }
    }

    /// <summary>
    /// Called by Unity on enable and also by SetType and Update. It fetches the indicator from
    /// Game.current on every call and sets snap and size from the current type.
    /// </summary>
    public void OnEnable()
    {
        indicator = Game.current._PlacementIndicator;
        if(type == "1way-road")
        {
            nodeSize = new Vector2(2, 2);
            indicator.SetSnapToGrid(1);
        }
        else
        {
            nodeSize = new Vector2(10, 10);
            indicator.SetSnapToGrid(10);
        }
        indicator.SetSize(nodeSize);
    }

    void OnDisable()
    {
        UndrawGridLines();
        DrawArrow(false);
    }

    private void DrawGridLines()
    {
        UndrawGridLines();
        // Draws guide lines around every RoadNode in the scene, after removing the previous set.
        RoadNode[] nodes = FindObjectsOfType<RoadNode>();
        foreach(RoadNode node in nodes)
        {
            ShowLines(node);
        }
    }

    private void UndrawGridLines()
    {
        foreach(GameObject o in drawnLines)
        {
            if(o != null)
            {
                Destroy(o);
            }
        }
        drawnLines.Clear();
    }

    private void HideLines(RoadNode node)
    {
        foreach(Transform child in node.transform)
        {
            if(child.name == "Line")
            {
                drawnLines.Remove(child.gameObject);
                Destroy(child.gameObject);
            }
        }
    }

    /// <summary>
    /// Draws eight short lines from the midpoint of each side of the node, running along that side
    /// in both directions. Each is three times the half-extent long: a 10x10 node has extents of 5,
    /// so from the top midpoint the lines reach 15 units left and right, well past the corners.
    /// </summary>
    private void ShowLines(RoadNode node)
    {
        float offset = 3f;

        Bounds b = new Bounds(node.bottomLeft + node.size * 0.5f, node.size);
        Vector2 v = new Vector2(b.extents.x, 0);
        Vector2 h = new Vector2(0, b.extents.y);

        Vector2 top = (Vector2)b.center + h;
        Vector2 right = (Vector2)b.center + v;
        Vector2 bottom = (Vector2)b.center - h;
        Vector2 left = (Vector2)b.center - v;

        CreateLine(node, top, top + offset * v);
        CreateLine(node, top, top - offset * v);
        CreateLine(node, right, right + offset * h);
        CreateLine(node, right, right - offset * h);
        CreateLine(node, bottom, bottom + offset * v);
        CreateLine(node, bottom, bottom - offset * v);
        CreateLine(node, left, left + offset * h);
        CreateLine(node, left, left - offset * h);
    }

    /// <summary>
    /// Lines are parented to the node and also recorded in drawnLines so UndrawGridLines can remove
    /// them. They fade from white to clear and sit slightly in front at z of -0.01.
    /// </summary>
    private GameObject CreateLine(RoadNode node, Vector2 v1, Vector2 v2)
    {
        GameObject linegameobj = new GameObject("Line");
        linegameobj.transform.parent = node.transform;
        LineRenderer line = linegameobj.AddComponent<LineRenderer>();
        line.sharedMaterial = additive_mat;
        line.sortingLayerName = "Atmosphere";
        line.startWidth = 0.05f;
        line.endWidth = 0.01f;
        line.startColor = Color.white;
        line.endColor = Color.clear;
        line.numPositions = 2;
        line.SetPosition(0, new Vector3(v1.x, v1.y, -0.01f));
        line.SetPosition(1, new Vector3(v2.x, v2.y, -0.01f));
        drawnLines.Add(linegameobj);
        return linegameobj;
    }

    /// <summary>
    /// With a rect passed in, returns every node origin inside it; without one, it uses
    /// validatedRect and skips origins where RoadNode.At already finds a node. Sizes are cast to
    /// int, so a 25x10 rect with 10x10 nodes yields x of 0, 10 and 20 and one y, which is three
    /// origins.
    /// </summary>
    private List<Vector2> GetBottomLefts(Rect? rect = null)
    {
        Rect r = (rect != null ? (Rect)rect : validatedRect);
        List<Vector2> positions = new List<Vector2>();
        for(int x = 0; x < (int)r.size.x; x += (int)nodeSize.x)
        {
            for(int y = 0; y < (int)r.size.y; y += (int)nodeSize.y)
            {
                Vector2 newPoint = new Vector2(x + r.xMin, y + r.yMin);
                if(rect != null || RoadNode.At(newPoint) == null)
                {
                    positions.Add(newPoint);
                }
            }
        }
        return positions;
    }

    /// <summary>
    /// Each new node starts disabled and hidden, gets its guide lines and initial sprite, and is
    /// handed to Game.current.ConstructionProjects for building.
    /// </summary>
    private void CreateShit()
    {
        // Create the nodes.
        List<Vector2> bottomlefts = GetBottomLefts();
        if(bottomlefts.Count > 0)
        {
            foreach(Vector2 bottomleft in bottomlefts)
            {
                RoadNode node = RoadNode.Create(type, bottomleft, false, direction);
                node.enabled = false;
                node.hidden = true;

                // Show the node placement lines in
                ShowLines(node);
                RoadNodeBitmask.SetSprites(node, 1);

                // Tell the world that we want to construct a new node.
                Game.current.ConstructionProjects.Add(new ConstructionProject(node));
            }
        }
    }

    /// <summary>
    /// Re-runs the check only when the drag rect differs from the cached one and sets
    /// validPlacement, which Update reads on release. When clear is true, the drag state is dropped
    /// after checking.
    /// </summary>
    private void Validations(bool clear = false)
    {
        if(validatedRect != indicator.GetDragRect())
        {
            validatedRect = indicator.GetDragRect();
            if(ValidateDraw(validatedRect))
            {
                if(clear)
                {
                    indicator.SetDrag(false);
                }
                indicator.SetColor(validColor);
                validPlacement = true;
            }
            else
            {
                if(clear)
                {
                    indicator.SetDrag(false);
                }
                indicator.SetColor(invalidColor);
                validPlacement = false;
            }
        }
    }

    private bool ValidateDraw(Rect rect)
    {
        int NParts = TerrainTools.TerrainTool.N_ROAD_PARTS;
        if(type == "taxi")
            NParts = TerrainTools.TerrainTool.N_TAXIWAY_PARTS;

        // Only cells not covered by stocked asphalt are charged. Integer division keeps whole
        // nodes, so with 5 cells, 23 asphalt and 10 parts per node, 23/10 is 2 and 3 nodes are
        // paid for.
        int count = GetBottomLefts(rect).Count - Game.current.supplies.Count(ConstructionMaterial.Find("Asphalt")) / NParts;

        float cost = (float)RoadNode.cost(type) * count;

        // The label shows the absolute cost as currency with no decimals, while the balance check
        // below uses the signed value.
        indicator.ArbitraryText = RoadNode.prefixToName(type) + "\nCost: " + Mathf.Abs(cost).ToString("C0");

        int errors = 0;

        // Both rounded sides larger than one node means a 2D area rather than a line; with 10x10
        // nodes, 10x40 passes and 20x20 is rejected.
        if(Mathf.Round(rect.size.x) > nodeSize.x && Mathf.Round(rect.size.y) > nodeSize.y)
        {
            indicator.ArbitraryText += "\n<color=red><size=16>必须成直线</size></color>";
            errors++;
        }

        if(!_game.isSandbox)
        {
            if(_game._money.current_balance + cost < 0)
            {
                indicator.ArbitraryText += "\n<color=red><size=16>资金不足</size></color>";
                errors++;
            }
        }

        PlacementValidator v = new PlacementValidator(rect);
        v.BlockedBy(PlaceableObject.GroupType.StaticObject);
        v.BlockedBy(PlaceableObject.GroupType.Wall);
        v.BlockedBy(PlaceableObject.GroupType.Indoors);
        v.BlockedBy(PlaceableObject.GroupType.Road);
        // The validator stops at its first problem, so at most one blocking message is added here.
        v.stopAtFirstError = true;

        if(!v.Validate())
        {
            foreach(string error in v.errors)
            {
                indicator.ArbitraryText += "\n<color=red><size=16>" + error + "</size></color>";
                errors++;
            }
        }

        return errors == 0;
    }
}
