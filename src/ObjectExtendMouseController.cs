/*
 * Lets the player select an extendable object with a right-click and resize it by dragging the
 * edges of a highlight rectangle. Update raycasts under the pointer. A right-click selects the
 * object and opens a context menu with Edit, Apply and Cancel. In edit mode, a left press in the
 * band between the inner and outer click zones starts a resize, and FindDraggedEdges picks which
 * edges move. ChangeBoxSize then redraws and validates the rectangle each frame while the button
 * is held, and commits it to boxBounds on release. ApplyAction charges Cost, passes boxBounds to
 * the object's Resize and then deselects.
 */
using UnityEngine;

using System;
using System.Collections.Generic;
using Vectrosity;
using UnityEngine.EventSystems;


public partial class ObjectExtendMouseController : MonoBehaviour
{
    public int resizeZoneAmount = 10;
    private GameObject selectedObject;
    private bool validPlacement = true;

    private Renderer renderer;
    private ExtendableObject extendableObject;
    private BoxCollider2D collider;

    /// <summary>
    /// Rectangle drawn around the selection: white when first selected, then green or red as
    /// placement validity changes.
    /// </summary>
    private VectorLine box;

    private bool editModeEnabled;
    private bool unsavedChanges;

    public bool resizeZoneScaled = false;

    private Vector3 dragStart;
    /// <summary>
    /// boxBounds holds the committed rectangle that Cost and ApplyAction use; lastValidBoxBounds is
    /// the latest one that passed ValidateExtendableObject, restored if a drag ends on an invalid
    /// shape.
    /// </summary>
    private Bounds boxBounds;
    private Bounds lastValidBoxBounds;
    private bool dragging = false;
    /// <summary>
    /// Set by FindDraggedEdges; more than one can be true when the start point is equally near two
    /// edges.
    /// </summary>
    bool leftActive = false;
    bool rightActive = false;
    bool topActive = false;
    bool bottomActive = false;

    public enum EditType
    {
        None,
        Move,
        Resize
    }

    private EditType editType;




    List<ContextMenuItem> contextMenuItems;

    void Awake()
    {
        // The line starts with no points; MakeRect supplies the rectangle once something is
        // selected.
        List<Vector3> emptyPoints = new List<Vector3>(8);
        box = new VectorLine("ExtendableObjectVectorLine", emptyPoints, 2);
        box.color = Color.green;
    }

    void Update()
    {
        // While the pointer is over UI, nothing here runs, so clicks on the menu neither select
        // nor deselect objects.
        if (!EventSystem.current.IsPointerOverGameObject())
        {
            RaycastHit2D objectHit = Util.Raycast2D(2048);

            if (objectHit.collider != null)
            {
                CursorManager.Set("pointer");
                // Returning here keeps the same right-click from reaching the deselect step at the
                // end, which would undo the selection at once.
                if (Input.GetMouseButtonDown(1))
                {
                    Select(objectHit.collider.gameObject);
                    ContextMenuGame.Instance.Show(GetContextMenuItems());
                    return;
                }
            }


            if (editModeEnabled)
            {
                // The cast to Vector2 drops depth, so z is 0 for the Bounds.Contains checks below.
                Vector3 mousePosition = (Vector2)Camera.main.ScreenToWorldPoint(Input.mousePosition);


                if (!dragging)
                {
                    Bounds inner;
                    Bounds outer;

                    GetCurrentBoxClickZones(out inner, out outer);

                    // A press in the ring between the two zones counts as grabbing an edge.
                    if (outer.Contains(mousePosition) && !inner.Contains(mousePosition))
                    {
                        if (Input.GetMouseButtonDown(0))
                        {
                            editType = EditType.Resize;
                            dragStart = mousePosition;
                            dragging = true;

                            FindDraggedEdges();
                            // Returning keeps this click from falling through to the deselect
                            // step.
                            return;
                        }
                    }

                    else if (inner.Contains(mousePosition))
                    {
                        CursorManager.Set("pointer");
                        if (Input.GetMouseButtonDown(1))
                        {
                            ContextMenuGame.Instance.Show(GetContextMenuItems());
                            return;
                        }
                    }
                }

                else if (dragging && editType == EditType.Resize)
                {
                    // While the button is held, the rectangle is recomputed from the drag start
                    // each frame, with an error sound whenever the result is invalid.
                    if (dragging && Input.GetMouseButton(0))
                    {
                        if (!ChangeBoxSize(mousePosition))
                        {
                            //Error sound.

                            SFX.PlayErrorSound();
                        }
                        return;
                    }

                    else if (dragging && Input.GetMouseButtonUp(0))
                    {
                        dragging = false;
                        // On release, the commit pass writes the final rectangle (or the last
                        // valid one) into boxBounds; its return value is ignored.
                        ChangeBoxSize(mousePosition, true);
                        return;
                    }
                }
            }

            // Any click not consumed above clears the selection, including a left click inside the
            // box while editing.
            if (selectedObject)
            {
                if (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1))
                {
                    Deselect();
                }

            }
        }
    }






    /// <summary>
    /// Picks the edge or edges closest to the press point. Example: a box spanning x 0..10 and y
    /// 0..4, pressed at (9.5, 2), gives distances left 9.5, right 0.5, top 2 and bottom 2, so only
    /// the right edge moves. A press at (10, 4) ties right and top at 0, so both edges move and the
    /// corner is dragged.
    /// </summary>
    private void FindDraggedEdges()
    {
        float leftDistance = Mathf.Abs(dragStart.x - boxBounds.min.x);
        float rightDistance = Mathf.Abs(dragStart.x - boxBounds.max.x);
        float topDistance = Mathf.Abs(dragStart.y - boxBounds.max.y);
        float bottomDistance = Mathf.Abs(dragStart.y - boxBounds.min.y);

        float edgeDistance = Math.Min(topDistance, Math.Min(bottomDistance, Math.Min(leftDistance, rightDistance)));

        leftActive = edgeDistance == leftDistance;
        rightActive = edgeDistance == rightDistance;
        topActive = edgeDistance == topDistance;
        bottomActive = edgeDistance == bottomDistance;
    }

    ///<summary>Change the size of the highlight box.</summary>
    ///Is given the mouse position each time it's called, which is used to determine the rate to change by.
    /// <returns>Whether or not the given position is valid in the bounds of this object</returns> 
    private bool ChangeBoxSize(Vector3 position, bool commit = false)
    {
        // The offset is measured from the drag start against the committed boxBounds, not from the
        // previous frame, so repeated calls do not accumulate. Example: x 0..10, drag start 10,
        // mouse 12.6 gives an offset of 3, so max.x becomes 13.
        Vector3 difference = position - dragStart;

        difference.x = Mathf.Round(difference.x);
        difference.y = Mathf.Round(difference.y);

        Vector3 min = boxBounds.min;
        Vector3 max = boxBounds.max;

        //Move edges as needed
        if (leftActive) min.x += difference.x;
        if (rightActive) max.x += difference.x;
        if (topActive) max.y += difference.y;
        if (bottomActive) min.y += difference.y;

        min.x = Mathf.Round(min.x);
        max.x = Mathf.Round(max.x);
        min.y = Mathf.Round(min.y);
        max.y = Mathf.Round(max.y);

        // The Bounds constructor takes a centre and a size: here (max+min)/2 and max-min.
        Bounds newBounds = new Bounds((max - min) / 2 + min, max - min);

        // This flag is true whenever the rounded rectangle differs from the collider's. It decides
        // whether the menu offers a priced Apply.
        unsavedChanges = Mathf.Round(newBounds.min.x) != Mathf.Round(collider.bounds.min.x) ||
                            Mathf.Round(newBounds.min.y) != Mathf.Round(collider.bounds.min.y) ||
                            Mathf.Round(newBounds.max.x) != Mathf.Round(collider.bounds.max.x) ||
                            Mathf.Round(newBounds.max.y) != Mathf.Round(collider.bounds.max.y);

        // The object's own shape rule gates whether the rectangle is drawn at all. Only shapes
        // that pass it go on to the world placement check, which also recolours the box.
        if (ValidateExtendableObject(newBounds))
        {
            //VectorLine draw bounds to serve as visual feedback
            box.MakeRect(min, max);
            lastValidBoxBounds = newBounds;

            // A shape can be committed here even when placement fails. validPlacement then stays
            // false and blocks Apply.
            if (commit)
            {
                boxBounds.min = min;
                boxBounds.max = max;
            }

            //Return if size is valid within the context of the game world.
            return ValidatePlaceableObject(newBounds);
        }

        // If the shape is invalid on release, the rectangle falls back to the last shape that
        // passed.
        if (commit)
        {
            boxBounds = lastValidBoxBounds;
        }

        return false;
    }

    private bool ValidateExtendableObject(Bounds newBounds)
    {
        GameObject obj = selectedObject;

        return obj.GetComponent<ExtendableObject>().ValidateBounds(newBounds);
    }

    private bool ValidatePlaceableObject(Bounds newBounds)
    {
        GameObject obj = selectedObject;

        // validPlacement is shared with ApplyAction and the Apply menu entry.
        validPlacement = obj.GetComponent<PlaceableObject>().ValidatePlacement(BoundsToGameRect(newBounds));
        box.color = validPlacement ? Color.green : Color.red;

        return validPlacement;


    }


    /// <summary>
    /// Choosing the selected object again does nothing. Otherwise Deselect first clears the
    /// previous object's tint and edit state, and boxBounds is seeded from the renderer bounds
    /// inside the MakeRect call.
    /// </summary>
    private void Select(GameObject what)
    {
        if (what == selectedObject)
            return;

        Deselect();

        selectedObject = what;
        renderer = selectedObject.GetComponent<Renderer>();
        renderer.material.color = Color.gray;
        collider = selectedObject.GetComponent<BoxCollider2D>();

        box.active = true;
        box.color = Color.white;
        box.MakeRect((boxBounds.min = renderer.bounds.min), (boxBounds.max = renderer.bounds.max));
        box.Draw3DAuto();

        // The VectorLine's GameObject is found by the name it was given in Awake.
        GameObject.Find("ExtendableObjectVectorLine").GetComponent<MeshRenderer>().sortingLayerName = "Atmosphere";
    }

    /// <summary>
    /// Calling this with nothing selected still hides the box and leaves edit mode.
    /// </summary>
    private void Deselect()
    {
        if (selectedObject != null)
        {
            renderer.material.color = Color.white;

            selectedObject = null;
            renderer = null;
            collider = null;
        }

        box.SetWidth(2);

        editModeEnabled = false;
        editType = EditType.None;
        box.active = false;
        dragStart = Vector3.zero;
    }





    /// <summary>
    /// The menu is rebuilt on every call. In edit mode it offers Apply (priced only when there are
    /// unsaved changes) and Cancel; otherwise it offers only Edit.
    /// </summary>
    List<ContextMenuItem> GetContextMenuItems()
    {
        contextMenuItems = new List<ContextMenuItem>();

        Action editAction = EditAction;
        Action applyAction = ApplyAction;
        Action cancelAction = Deselect;


        if (editModeEnabled)
        {
            // Cost is passed straight to ChangeBalance, so a charge comes back negative, and
            // negating it gives the shown price. Example: Cost -5 shows "$05.00". Apply is enabled
            // only when placement is valid and the balance is strictly greater than the price.
            if (unsavedChanges)
                contextMenuItems.Add(new ContextMenuItem("Apply " + editType + " ($" + ((-1) * Cost()).ToString("00.00") + ")", applyAction, validPlacement && Game.current._money.current_balance > ((-1) * Cost())));
            else
                contextMenuItems.Add(new ContextMenuItem("Apply", applyAction, false));

            contextMenuItems.Add(new ContextMenuItem("Cancel", cancelAction, true));
        }

        else
            contextMenuItems.Add(new ContextMenuItem("Edit", editAction, true));

        return contextMenuItems;
    }

    private void EditAction()
    {
        editModeEnabled = true;
        box.color = Color.green;
        renderer.material.color = Color.green;
        box.SetWidth(4);

        // Entering edit mode starts with no pending changes, so the menu shows a disabled Apply
        // until the box is changed.
        unsavedChanges = false;
    }

    /// <summary>Called by the context menu's apply function, applies any box changes.</summary>
    private void ApplyAction()
    {
        // Validity is checked again here because the menu entry was built from an earlier state.
        if (!validPlacement)
        {
            SFX.PlayErrorSound();
            return;
        }

        SFX.Play("construction_major", 0.5f);


        // The balance is charged before the resize, using the committed boxBounds.
        Game.current._money.ChangeBalance(Cost(), "Resize " + selectedObject.name);
        selectedObject.GetComponent<ExtendableObject>().Resize(boxBounds);
        Deselect();
    }

    private double Cost()
    {

        // The price uses the committed boxBounds, so during a drag it reflects the last release
        // rather than the live rectangle.
        return selectedObject.GetComponent<PlaceableObject>().ResizePrice(BoundsToGameRect(boxBounds));
    }

    private Rect BoundsToGameRect(Bounds b)
    {

        // The minimum corner and the size are both rounded to whole world units, and each is
        // converted with WorldToGameCoords, so the size is converted like a point.
        return new Rect(Game.current.WorldToGameCoords(new Vector2(Mathf.Round(b.min.x), Mathf.Round(b.min.y))), Game.current.WorldToGameCoords(new Vector2(Mathf.Round(b.size.x), Mathf.Round(b.size.y))));
    }
}
