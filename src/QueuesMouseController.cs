/*
 * Mouse tool for editing queue paths. In ExpandQueue mode, a left press resumes a
 * `SmartQueueGeometry` at its endpoint or creates a new one on a free walkable cell, and holding
 * the button adds nodes. ShrinkQueue removes nodes under the cursor. SetQueueType opens the
 * manager settings dialog when the button is released over a smart object that accepts queue
 * geometry. `StartEditMode` and `EndEditMode` toggle geometry visibility, the path renderer and
 * the exclusive UI controller. The current geometry and drag state persist across frames and are
 * cleared on every left release.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using UnityEngine.EventSystems;
using System;
using System.Linq;

//a lot hacked together, kind of a giant mess
public class QueuesMouseController : MonoBehaviour {
    /// <summary>
    /// None is 0 and is the starting mode, so until `SetEditMode` is called a left release only
    /// clears the drag state.
    /// </summary>
    public enum EditModes { None = 0, Assignment, ExpandQueue, ShrinkQueue, SetQueueType };
    private EditModes CurrentMode;

    /// <summary>
    /// `editMode` controls geometry visibility and `CurrentMode` controls what the mouse does; the
    /// two are set separately.
    /// </summary>
    private bool editMode = false;

    private Vector2 dragStart = Vector2.zero;
    
    bool dragging = false;
    private bool empty = true;
    private RaycastHit2D hit;

    private SmartQueueGeometry curGeometry;
    private IAssignable assignableObject;
    
    [HideInInspector] public bool CloseAfterAssignment = false;

    public GameObject managerSettingsDialog, queueSettingsDialog;

    private PathRenderer pathRenderer;

    private void Awake() {
        // The `PathRenderer` is added in `Awake`, which runs before `OnEnable` and the edit-mode
        // methods that toggle it.
        pathRenderer = this.gameObject.AddComponent<PathRenderer>();
    }

	void Start () {
	}

    private void OnEnable() {
        pathRenderer.enabled = true;
        CloseAfterAssignment = false;
        dragging = false;
        Game.current.ui.EnableExclusive<QueuesMouseController>();
    }

    public void StartEditMode() {
        editMode = true;
        Game.current.ui.EnableExclusive<QueuesMouseController>();
        SetVisibility();
        pathRenderer.enabled = true;
    }

    public void EndEditMode() {
        // The guard makes repeated calls, such as pressing Escape again, do nothing.
        if (!editMode) return;
        editMode = false;
        pathRenderer.enabled = false;
        SetVisibility();
        Game.current.ui.EnableDefault();
    }

    void Update () {
        if (Input.GetKeyDown(KeyCode.Escape)) {
            EndEditMode();
            return;
        }
        
        // Input over UI elements is ignored, so clicking the interface does not edit queues.
        if (EventSystem.current.IsPointerOverGameObject()) {
            return;
        }

        RaycastHit hit;
        // Without a 3D hit on layer mask 256 there is no map position, so the rest of the frame is
        // skipped.
        if (!Util.Raycast3D(out hit, 256)) {
            return;
        }

        Vector2 mPos = Util.RaycastHitToVector2(hit);

        // `SelectEndpoint` also returns true for a click on a geometry's interior, so a new
        // geometry starts only on ground that no geometry covers.
        if (Input.GetMouseButtonDown(0) && CurrentMode == EditModes.ExpandQueue) {
            if(SelectEndpoint(mPos) == false) {
                if (CanBuildHere(mPos)) {
                    GameObject gg = Util.Create2D("SmartQueues/SmartQueueGeometry", mPos);
                    curGeometry = gg.GetComponent<SmartQueueGeometry>();
                    curGeometry.AddNode(mPos);
                    // The new geometry is registered and added to
                    // `Game.current.smartQueueGeometry`, the list that every search in this class
                    // reads.
                    gg.GetComponent<Prefab>().Register();
                    Game.current.smartQueueGeometry.Add(curGeometry);
                    dragStart = mPos;
                    dragging = true;
                }
                else {
                    SFX.PlayErrorSound();
                }
            }
            return;
        }

        else if (Input.GetMouseButton(0)) {
            // In ExpandQueue the press frame has already returned above; ShrinkQueue removes nodes
            // from the press frame onward.
            if (CurrentMode == EditModes.ExpandQueue) {
                Drag_AddNode(mPos);
                return;
            }
            else if (CurrentMode == EditModes.ShrinkQueue) {
                Drag_RemoveNode(mPos);
                return;
            }
        }
        
        if (Input.GetMouseButtonUp(0)) {
            // SetQueueType acts on release rather than on press.
            if (CurrentMode == EditModes.SetQueueType) {
                EditDesk_Update(mPos);
            }
            
            dragging = false;

            assignableObject = null;
            curGeometry = null;
        }

        // A right click during a drag clears `dragging` and removes path 999 from the renderer;
        // nodes already added are not removed here.
        if(CloseAfterAssignment == false && dragging == true && Input.GetMouseButton(1)) {
            dragging = false;
            pathRenderer.RemovePath(999);
        }
    }

    private void SetVisibility() {
        foreach(var geom in FindAllGeometry()) {
            geom.SetVisible(editMode);
        }
    }

    public void SetEditMode(EditModes mode) {
        CurrentMode = mode;
    }

    /// <summary>
    /// The first geometry in list order that matches wins. An endpoint match selects that geometry
    /// and starts a drag, while an interior match returns true without selecting anything.
    /// </summary>
    private bool SelectEndpoint(Vector2 position) {
        //find smartQueueGeometry that ends at the clicked point, and select it.
        foreach (var geometry in FindAllGeometry()) {
            if (geometry.EndsWith(position)) {
                curGeometry = geometry;
                dragStart = position;
                dragging = true;
                return true;
            }
            else if (geometry.Contains(position)) {
                return true;
            }
        }
        return false;
    }

    private void Drag_RemoveNode(Vector2 position) {
        bool hasRemoved = false;
        // The list is walked from the end and null entries are skipped; every geometry receives
        // `RemoveNode` at this position, so overlapping geometries each lose a node.
        for(int i = Game.current.smartQueueGeometry.Count - 1; i >= 0; i--) {
            var geometry = Game.current.smartQueueGeometry[i];
            if(geometry == null) continue;
            if(geometry.RemoveNode(position))
                hasRemoved = true;
        }
    }

    private void Drag_AddNode(Vector2 position) {
        // Nodes are added only after a press selected or created a geometry; while the cursor
        // rests on a cell that cannot be built on, the error sound plays on every held frame.
        if (curGeometry != null) {
            if(CanBuildHere(position)) {
                curGeometry.AddNode(position);
            }
            else {
                SFX.PlayErrorSound();
            }
        }
    }

    private void EditDesk_Update(Vector2 position) {
        // Picks the object with a 2D raycast on mask 512; the `position` argument is not used.
        hit = Util.Raycast2D(512);
        if (hit.collider != null) {
            SmartObject obj = hit.collider.gameObject.GetComponent<SmartObject>();
            if (obj != null && obj.acceptsQueueGeometry == true) {
                managerSettingsDialog.transform.position = Input.mousePosition;
                managerSettingsDialog.SetActive(true);
                managerSettingsDialog.GetComponent<QueueManagerSettingsDialog>().SetManager(obj.manager);
            }
        }
    }

    private List<SmartQueueGeometry> FindAllGeometry() {
        return Game.current.smartQueueGeometry;
    }

    private SmartObject[] FindAllUtilityObjects() {
        return FindObjectsOfType<SmartObject>();
    }

    /// <summary>
    /// A cell is buildable only when no map object sits there and the cell has the Walkable
    /// property.
    /// </summary>
    private bool CanBuildHere(Vector2 position) {
        //cannot build if standing on an object or tile with unwalkable flag
        if (Game.current.Map().FindObjectAt(position) == null && 
            Game.current.Map().IsProperty(Cell.Property.Walkable, position) == true) {
            return true;
        }
        else {
            return false;
        }
    }
}
