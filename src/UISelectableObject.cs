/*
 * Handles pointing at and picking things in the world each frame. Update raycasts under the mouse,
 * puts agents ahead of other hits, fills the shared hover box and lets Tab cycle through
 * overlapping hits; a left click selects the hovered object and opens an inspection dialog. When
 * nothing is hit, it falls back to hover text for zones and construction indicators instead. While
 * an object is selected, Update rebuilds the dialog text from each component's functional errors
 * and a reflected Inspect method. LateUpdate moves the camera in follow mode and draws a circle or
 * rectangle outline around the hovered and selected objects. hoverObject, selectedObject, hitIndex
 * and dialog are the state shared across these steps.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Agent;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Vectrosity;
public class UISelectableObject : MonoBehaviour
{
    Game _game;
    /// <summary>
    /// Either assigned in the inspector or built on first use by CreateDialog; CloseDialog and
    /// UpdateSelectionBoxes read it, so it must exist before a selection is closed.
    /// </summary>
    public GameObject dialog;
    public GameObject TabContainer;
    public GameObject BtnContainer;
    public Text txtTitle;
    public GameObject PrefabButton;
    public GameObject PrefabTab;

    /// <summary>
    /// Object whose dialog is open; null means nothing is selected and the selection outlines are
    /// hidden.
    /// </summary>
    private GameObject selectedObject;
    private GameObject hoverObject;
    private Color selectedObjectOriginalColor;
    /// <summary>
    /// Indicator under the pointer on the previous frame; comparing against it limits the project
    /// highlight scan to frames where the pointer moves to a different indicator, and it marks that
    /// highlights must be cleared once the pointer leaves.
    /// </summary>
    ConstructionIndicator hover_construction_indicator = null;
    /// <summary>
    /// Zone whose information is shown in the hover box, so leaving it deactivates the box once
    /// rather than every frame.
    /// </summary>
    Zone hoverZone = null;

    /// <summary>
    /// Static outlines shared by the hover and selection drawing: circles are used for agents,
    /// rectangles for everything else.
    /// </summary>
    public static VectorLine circle_hover_box;
    public static VectorLine circle_selected_box;
    public static VectorLine hover_box;
    public static VectorLine selected_box;


    /// <summary>
    /// Indicators currently highlighted because they share a project with the hovered indicator;
    /// kept so they can be unhighlighted later.
    /// </summary>
    List<ConstructionIndicator> projectIndicators = new List<ConstructionIndicator>();
    /// <summary>
    /// Position in the sorted hit array chosen with Tab; reset to 0 whenever the ray hits nothing.
    /// </summary>
    int hitIndex;
    bool followMode = false;
    /// <summary>
    /// Makes sure the close button listener is added only once, even though CreateDialog runs on
    /// every selection.
    /// </summary>
    bool NeedsInit = true;

    void Start()
    {
        _game = Game.Instance();
        // sorting order must be less than the order for the dialogs (so the dialogs appear above GUIs) but more than everything else including mouse
        VectorLine.canvas.sortingOrder = _game.size_y + 1;
        // Capacities are 8 points for a rectangle outline and 300 for a circle; Util.drawRect and
        // Util.drawCircle fill them in.
        hover_box = new VectorLine("Hover Box", new List<Vector3>(8), 2.0f);
        selected_box = new VectorLine("Selected Box", new List<Vector3>(8), 2.0f);
        circle_hover_box = new VectorLine("Agent Hover Circle", new List<Vector3>(300), 2.0f);
        circle_selected_box = new VectorLine("Agent Selected Circle", new List<Vector3>(300), 2.0f);
    }

    /// <summary>
    /// Hides all four outlines and closes the dialog when this component is disabled; skipped while
    /// the game is quitting.
    /// </summary>
    private void OnDisable()
    {
        //Sometimes this object can be null or cause a crash, just a quick bugfix here
        if (Game.isQuitting)
            return;
        circle_selected_box.active = false;
        circle_hover_box.active = false;
        selected_box.active = false;
        hover_box.active = false;
        CloseDialog();
    }


    public void CreateDialog()
    {
        if (dialog == null)
        {  // builds the window if we can't find it
            // Built from a Resources prefab, parented under the object named "UI" and placed at a
            // fixed position; title, tab buttons and tabs are then found by their paths inside the
            // prefab.
            dialog = Instantiate(Resources.Load("UI/Prefabs/SelectedObjectDialog"), Vector3.zero, Quaternion.identity) as GameObject;
            dialog.transform.SetParent(GameObject.Find("UI").transform, false);
            dialog.transform.position = new Vector3(800, 300, 0);
            txtTitle = dialog.transform.Find("MainWindow/Heading/Title").GetComponent<Text>();
            BtnContainer = dialog.transform.Find("MainWindow/TabButtons").gameObject;
            TabContainer = dialog.transform.Find("MainWindow/Tabs").gameObject;
        }

        // Runs separately from the creation branch so a dialog assigned in the inspector still
        // gets its close button wired.
        if (NeedsInit) {
            dialog.transform.Find("MainWindow/Heading/Close Button").GetComponent<Button>().onClick.AddListener(delegate ()
            {
                CloseDialog();
            });
            NeedsInit = false;
        }
    }


    //Called when the "follow" button is pressed on the selected object's window
    //Tells us to follow the object (or to stop doing so)
    public void ToggleFollowMode()
    {
        followMode = !followMode;
    }

    public void EndFollowMode() {
        followMode = false;
    }

    private RaycastHit2D TabToSwitch(RaycastHit2D[] hits)
    {
        if (Input.GetKeyDown(KeyCode.Tab))
        {
            // Each Tab press advances the index and wraps: with 3 hits, index 2 becomes 0; with a
            // single hit it stays 0.
            hitIndex = hits.Length > 1 ? (hitIndex + 1) % hits.Length : 0;
        } 

        // If the hit list shrank below the stored index, the first hit is returned for this frame
        // without changing hitIndex.
        if (hits.Length-1 < hitIndex) {
            return hits[0];
        }
        return hits[hitIndex];
    }

    private void ResetTabToSwitch()
    {
        hitIndex = 0;
    }

    /// <summary>
    /// Stable partition: agents keep their original order at the front, all other hits follow. Hits
    /// [wall, agentA, floor, agentB] become [agentA, agentB, wall, floor].
    /// </summary>
    private RaycastHit2D[] SortAgentsToTop(RaycastHit2D[] original_hits)
    {
        RaycastHit2D[] hits = new RaycastHit2D[original_hits.Length];
        int index = 0;
        //Move agents to top of list of hits
        for (int i = 0; i < original_hits.Length; i++) {
            if (original_hits[i].collider.GetComponent<BaseAgent>() != null) {
                hits[index] = original_hits[i];
                index++;
            }
        }

        //Move non agents to end of list of hits
        for (int i = 0; i < original_hits.Length; i++) {
            if (original_hits[i].collider.GetComponent<BaseAgent>() == null) {
                hits[index] = original_hits[i];
                index++;
            }
        }

        return hits;

    }

    private void GetSetTextData(GameObject entity) {
        // A component implementing ICustomHover supplies the heading, subheading and extra text,
        // replacing the object name set by ShowHits.
        ICustomHover custom_dialog = entity.GetComponent<ICustomHover>();
        if (custom_dialog != null) {
            Game.current.ui.HoverBox.Heading = custom_dialog.Hover_Heading();
            Game.current.ui.HoverBox.SubHeading = custom_dialog.Hover_SubHeading();
            Game.current.ui.HoverBox.OtherText = custom_dialog.Hover_OtherText();
        }

        //Display Functionality text
        string errorText = string.Empty;
        int countFunctionalObjects = 0;
        foreach (Component component in entity.GetComponents(typeof(Component)))
        {
            // Any component implementing IFunctionalObject counts; each non-functional one adds
            // its errors as red lines.
            if (component is IFunctionalObject || typeof(IFunctionalObject).IsAssignableFrom(component.GetType()) || component.GetType().IsAssignableFrom(typeof(IFunctionalObject)))
            {
                countFunctionalObjects++;
                if (!(component as IFunctionalObject).IsFunctional())
                {
                    foreach (string error in (component as IFunctionalObject).FunctionalErrors)
                    {
                        errorText += "<b><color=red>* " + error + "</color></b>\n";
                    }
                }
            }
        }
        // The status lines appear only for objects that have at least one functional component; a
        // newline separates them from existing text only when that text is non-empty.
        if (countFunctionalObjects > 0)
        {
            if (errorText != string.Empty)
            {
                Game.current.ui.HoverBox.OtherText += ((Game.current.ui.HoverBox.OtherText == string.Empty) ? string.Empty : "\n") + errorText;
            }
            else
            {
                Game.current.ui.HoverBox.OtherText = Game.current.ui.HoverBox.OtherText + ((Game.current.ui.HoverBox.OtherText == string.Empty) ? string.Empty : "\n") + "<b><color=green>可运转</color></b>";
            }
        }
    }

    private void ShowHits(RaycastHit2D[] hits)
    {
        if (hits.Length > 0 &&
         !EventSystem.current.IsPointerOverGameObject())
        {
            Game.current.ui.HoverBox.Activate(gameObject);

            // Clamps the stored index to the last hit when several are present (index 3 with 2
            // hits becomes 1) and forces 0 for a single hit, so hits[hitIndex] is always in range.
            if (hits.Length > 1)
            {
                if (hitIndex >= hits.Length)
                {
                    hitIndex = hits.Length - 1;
                }
            }
            else
            {
                hitIndex = 0;
            }
            Game.current.ui.HoverBox.Heading = hits[hitIndex].collider.gameObject.name;
            GetSetTextData(hits[hitIndex].collider.gameObject);            
            // With overlapping objects a grey hint with the hit count is appended to tell the
            // player that Tab cycles through them.
            if (hits.Length > 1) {
                Game.current.ui.HoverBox.OtherText += (Game.current.ui.HoverBox.OtherText == string.Empty ? string.Empty : "\n") + "<color=#BBBBBB><size=18>" + hits.Length + "目标 - 按 <b>tab</b>循环</size></color>";
            }

            // While the underground view toggle is on, the construction state subheading and hint
            // are not shown.
            Toggle toggle = UIButtons.instance.utilitiesModal.GetComponent<UIModal_Utilities>().toggleUnderground.GetComponent<Toggle>();
            if (!toggle.isOn && hits[hitIndex].collider.gameObject.GetComponent<PlaceableObject>() != null && hits[hitIndex].collider.gameObject.GetComponent<PlaceableObject>().constructionState != PlaceableObject.ConstructionState.Finished)
            {
                if (hits[hitIndex].collider.gameObject.GetComponent<PlaceableObject>().constructionState == PlaceableObject.ConstructionState.PendingDelete)
                {
                    _game.ui.HoverBox.SubHeading = "<i>即将删除</i>";
                    _game.ui.HoverBox.OtherText += (_game.ui.HoverBox.OtherText == string.Empty || _game.ui.HoverBox.OtherText == string.Empty ? string.Empty : "\n") + "右键点击查看建筑选项。";
                } else {
                    _game.ui.HoverBox.SubHeading = "<i>建造中</i>";
                    _game.ui.HoverBox.OtherText += (_game.ui.HoverBox.OtherText == string.Empty || _game.ui.HoverBox.OtherText == string.Empty ? string.Empty : "\n") + "右键点击查看建筑选项。";
                }
            }

            // Storage objects show used/capacity as the subheading; a StorageShelf also replaces
            // the extra text with its part list, overwriting anything written earlier.
            IStorage storage = hits[hitIndex].collider.gameObject.GetComponent<IStorage>();
            if (storage != null) {
                _game.ui.HoverBox.SubHeading = "容量："+ storage.nUsed+"/"+ storage.Capacity;
                if (storage is StorageShelf) {
                    StorageShelf shelf = (storage as StorageShelf);
                    _game.ui.HoverBox.OtherText = shelf.parts.Join( e => e.ToString(), "\n");
                }
            }
        }
        else
        {
            Game.current.ui.HoverBox.Deactivate(gameObject);
        }
    }


    void Update()
    {
        // Nothing runs until the game reports it is loaded.
        if (!Game.isLoaded)
            return;

        if (selectedObject != null && selectedObject.GetComponent<AircraftMovement>() != null) {
            // With an aircraft selected, R logs its path's debug nodes in chunks of at most 650
            // lines per log call: 1400 nodes give logs of 650, 650 and 100.
            if (Input.GetKeyDown(KeyCode.R)) {
                AircraftMovement agent = selectedObject.GetComponent<AircraftMovement>();
                if (agent.path != null && agent.path.debugNodes != null) {
                    int linelimit = 650;
                    string text = string.Empty;
                    int linecounter = 0;
                    for (int i = 0; i < agent.path.debugNodes.Count; i++) {
                        if (linecounter >= linelimit) {
                            Debug.Log(text);
                            text = string.Empty;
                            linecounter = 0;
                        }
                        text += agent.path.debugNodes[i].ToString() + "\n";
                        linecounter++;
                    }
                    Debug.Log(text);
                }
            }
        }

        RaycastHit2D[] hits;
        RaycastHit2D primaryHit;
        // Raycast for all building types.

        if ((!MouseOutsideScreen() && !EventSystem.current.IsPointerOverGameObject()) &&
            (hits = Util.RaycastAll2D(3584)).Length > 0)
        { 
            
            // ShowHits runs before TabToSwitch, so the hover text uses the index from before this
            // frame's Tab press and catches up on the next frame, while hoverObject takes the new
            // index right away.
            hits = SortAgentsToTop(hits);
            ShowHits(hits);
            primaryHit = TabToSwitch(hits);

            if (primaryHit.collider.gameObject != hoverObject)
            {
                hoverObject = primaryHit.collider.gameObject;
            }

            if (Input.GetMouseButtonDown(0) && !EventSystem.current.IsPointerOverGameObject())
            {
                // Selected_Enter ignores objects still under construction or pending deletion.
                Selected_Enter(hoverObject);
            }
        }
        else
        {
            // Zones are checked before construction indicators; if both apply, the indicator's
            // subheading and text overwrite the zone's.
            CheckZones();
            CheckConstruction();
            // On the first frame after the pointer leaves an object, this deactivates the box even
            // if a zone or indicator just activated it; on the next frame hoverObject is null and
            // the box stays active.
            if (hoverObject != null || EventSystem.current.IsPointerOverGameObject())
            { //if not in a zone, but hoverObject is still active (means we exited a stockpile or selected a new object)
                Game.current.ui.HoverBox.Deactivate(gameObject);
            }
            ResetTabToSwitch();
            hoverObject = null; //reset things if we aren't hitting anything (during Game.Instance() update)
        }

        // While the dialog is open it is closed once the selected object is destroyed, and its
        // text is otherwise rebuilt every frame.
        if (dialog != null && dialog.activeSelf) {
            if (selectedObject == null) {
                CloseDialog();
            } else {
                UpdateText();
            }
        }
    }

    private bool CheckConstruction()
    {
        Toggle toggle = UIButtons.instance.utilitiesModal.GetComponent<UIModal_Utilities>().toggleUnderground.GetComponent<Toggle>();
        ConstructionIndicator indicator;
        // Looks up the indicator at the pointer's game position on the layer chosen by the
        // underground toggle.
        if ((indicator = ConstructionIndicator.GetIndicatorAt(Camera.main.GamePosition(), toggle.isOn)) != null && !EventSystem.current.IsPointerOverGameObject())
        {
            if (indicator != hover_construction_indicator)
            {
                //Clear old project indicator highlights
                foreach (ConstructionIndicator indy in projectIndicators)
                {
                    if (indy != null && indy.isActiveAndEnabled)
                        indy.Highlight(false);
                }
                projectIndicators.Clear();

                //Highlight new project indicators
                if (indicator.project != null)
                {
                    projectIndicators.Clear();
                    // Scans every ConstructionIndicator in the scene and highlights those
                    // belonging to the same project, so a multi-tile project lights up as a whole.
                    foreach (ConstructionIndicator projectIndicator in GameObject.FindObjectsOfType<ConstructionIndicator>())
                    {
                        if (projectIndicator.project == indicator.project)
                        {
                            projectIndicators.Add(projectIndicator);
                            projectIndicator.Highlight(true);
                        }
                    }
                }
            }

            // No zone, but we hit a building tile
            _game.ui.HoverBox.Activate(gameObject);
            _game.ui.HoverBox.SubHeading = "正在建造";
            _game.ui.HoverBox.OtherText = "右键点击查看建筑选项";
            hover_construction_indicator = indicator;
            // Returns true while the pointer is over an indicator; Update ignores the result.
            return true;
        }
        else if (hover_construction_indicator != null)
        {   // If we are outside and construction but it's still active, deactivate it
            foreach (ConstructionIndicator indy in projectIndicators)
            {
                if (indy != null && indy.isActiveAndEnabled)
                    indy.Highlight(false);
            }
            projectIndicators.Clear();
            hover_construction_indicator = null;
            _game.ui.HoverBox.Deactivate(gameObject);
            
        }
        return false;
    }

    private bool MouseOutsideScreen()
    {
        // Compares the mouse position against the screen rectangle in pixels.
        return !new Rect(0f, 0f, Screen.width, Screen.height).Contains(Input.mousePosition);
    }

    private bool CheckZones()
    {
        Zone zone = Zone.FindAt(Camera.main.GamePosition());
        // Priority is a zone with unmet requirements first, then a zone with capacity, then a
        // pickups zone; the pickups branch fills the box but falls through to return false.
        if (!MouseOutsideScreen() && zone != null && !zone.MeetsRequirements() && !EventSystem.current.IsPointerOverGameObject())
        {
            // If a hit zone and zone requirements aren't being met
            _game.ui.HoverBox.Activate(gameObject);
            _game.ui.HoverBox.Heading = zone.DisplayName() + " Zone";
            _game.ui.HoverBox.SubHeading = "要求未满足";
            _game.ui.HoverBox.OtherText = zone.FormattedErrors();
            hoverZone = zone;
            return true;
        } else if (!MouseOutsideScreen() && zone is IZoneCapacity  && !EventSystem.current.IsPointerOverGameObject()) {
            IZoneCapacity containerZone = zone as IZoneCapacity;
            _game.ui.HoverBox.Activate(gameObject);

            // Widens the hover box so the longer capacity and passenger text fits.
            _game.ui.HoverBox.GetComponentInChildren<LayoutElement>().preferredWidth = 300;
            _game.ui.HoverBox.Heading = zone.DisplayName() + " Zone";
            _game.ui.HoverBox.SubHeading = "容量："+containerZone.nUsed +"/"+ containerZone.Capacity;
            _game.ui.HoverBox.OtherText = "区域容量可以通过扩大区域面积或使用特定的‘仓库’来增加容量密度。";
            hoverZone = zone;
            return true;
        } else if (!MouseOutsideScreen() && zone is PickupsZone && !EventSystem.current.IsPointerOverGameObject()) {
            PickupsZone pickupZone = zone as PickupsZone;
            _game.ui.HoverBox.Activate(gameObject);

            _game.ui.HoverBox.GetComponentInChildren<LayoutElement>().preferredWidth = 300;
            _game.ui.HoverBox.Heading = zone.DisplayName() + " Zone";
            _game.ui.HoverBox.SubHeading = "乘客：" + Spawner.instance.inboundPickup_nReady + "\n" +
                                            "座位收入:" + Spawner.instance.inboundPickup_Capacity + "\n"+
                                            "为满足需求:"+ Spawner.instance.inboundPickup_nRequired;
            _game.ui.HoverBox.OtherText = "乘客正等待接机。";
            hoverZone = zone;
        }
        else if (hoverZone != null)
        {
            // Runs once when the pointer leaves a zone that was being shown, then hoverZone is
            // null and this branch is skipped.
            hoverZone = null;
            _game.ui.HoverBox.Deactivate(gameObject);
            
        }
        return false;
    }


    void LateUpdate()
    {
        // Runs after Update so the camera follows the object's position for this frame; only x and
        // y are copied, so the camera keeps its depth.
        if (followMode && selectedObject != null)
        {
            Vector3 cameraPosition = Camera.main.transform.position;
            cameraPosition.x = selectedObject.transform.position.x;
            cameraPosition.y = selectedObject.transform.position.y;
            Camera.main.transform.position = cameraPosition;
        }

        UpdateSelectionBoxes();
    }

    public void UpdateSelectionBoxes()
    {
        if (hoverObject != null)
        {
            DrawCorrectBox(hoverObject, circle_hover_box, hover_box);
        }
        else
        {
            hover_box.active = false;
            circle_hover_box.active = false;
        }

        if (selectedObject != null)
        {
            // A selection whose dialog was hidden elsewhere is dropped here instead of being
            // drawn.
            if (!dialog.activeSelf)
            {
                CloseDialog();
            }
            else
            {
                // The selected outline is padded by 0.1 so it sits outside the hover outline drawn
                // around the same object.
                DrawCorrectBox(selectedObject, circle_selected_box, selected_box, 0.1f);
            }
        }
        else
        {
            selected_box.active = false;
            circle_selected_box.active = false;
        }
    }

    private void DrawCorrectBox(GameObject obj, VectorLine circle, VectorLine rect, float padding = 0)
    {
        //draw a box around an agent or a rectangle around everything else
        if (obj.GetComponent<BaseAgent>() != null && obj.GetComponent<Vehicle>() == null)
        {
            circle.active = true;
            rect.active = false;
            Util.drawCircle(obj, circle, padding);
        }
        else
        {
            rect.active = true;
            circle.active = false;
            Util.drawRect(obj, rect, padding);
        }
    }

    public void CloseDialog()
    {
        // The selected agent's debugger flag is switched off before the selection is cleared,
        // since Selected_Enter switches it on.
        if (selectedObject != null &&
            selectedObject.GetComponent<BaseAgent>() != null)
            selectedObject.GetComponent<BaseAgent>().debugger = false;
        Inspect_Exit();
        hoverObject = null;
        selectedObject = null;
        dialog.SetActive(false);
    }

    public void DestroyObject()
    {
        // The object is destroyed at the end of the frame and then compares equal to null, so the
        // selection outlines turn off without clearing selectedObject.
        GameObject.Destroy(selectedObject);
        dialog.SetActive(false);
    }

    private void Selected_Enter(GameObject hoverObject)
    {
        //Block selection of items that are not yet constructed
        if (hoverObject.GetComponent<PlaceableObject>() != null && hoverObject.GetComponent<PlaceableObject>().constructionState != PlaceableObject.ConstructionState.Finished) {
            return;
        }
        
        // The previous object must receive InspectDeactivate and lose its debugger flag before
        // selectedObject is replaced.
        Inspect_Exit();
        if (selectedObject != null && selectedObject.GetComponent<BaseAgent>() != null)
            selectedObject.GetComponent<BaseAgent>().debugger = false;
        selectedObject = hoverObject;
        // In debug builds selecting an agent enables its debugger and prints its stored debug
        // lines.
        if (Debug.isDebugBuild && selectedObject != null &&
            selectedObject.GetComponent<BaseAgent>() != null)
        {
            BaseAgent agent = selectedObject.GetComponent<BaseAgent>();
            agent.debugger = true;
            if (agent.debug.Count > 0)
                Debug.Log(agent.debug.Join(e => e, "\n"));
        }


        //instantiate dialog if it doesn't exist, or set our dialog up
        CreateDialog();

        txtTitle.text = selectedObject.name.Replace("(CLONE)", string.Empty);
        // Called after the dialog exists so the tab GameObject can be passed to the new selection.
        Inspect_Enter();

        if (!dialog.activeSelf)
        {
            dialog.SetActive(true);
        }
    }

    private void UpdateText()
    {
        if (selectedObject != null)
        {
            // Rebuilds the body text from scratch each call, walking every component on the
            // selected object.
            UITab tab = dialog.GetComponentInChildren<UITab>(includeInactive: true);
            tab.BodyText.text = string.Empty;
            MethodInfo methodInfo;
            bool printed_prefab_id = true;
            Prefab prefab = selectedObject.GetComponent<Prefab>();
            foreach (Component component in selectedObject.GetComponents(typeof(Component)))
            {
                string errors = string.Empty;
                if (component is IFunctionalObject || typeof(IFunctionalObject).IsAssignableFrom(component.GetType()) || component.GetType().IsAssignableFrom(typeof(IFunctionalObject)))
                {
                    if (!(component as IFunctionalObject).IsFunctional())
                    {
                        foreach (string error in (component as IFunctionalObject).FunctionalErrors)
                        {
                            errors += " <b><color=red>* " + error + "</color></b>\n";
                        }
                    }
                    else
                    {
                        errors = "<b><color=black>可运转</color></b>\n";
                    }
                }

                string text = string.Empty;
                // Any component with a public method named Inspect is called through reflection
                // with the tab GameObject as its single argument; an exception from the call is
                // shown in red rather than stopping the update.
                if ((methodInfo = component.GetType().GetMethod("Inspect")) != null)
                {
                    try {
                        text = (string)methodInfo.Invoke(component, new GameObject[] { tab.gameObject }) + "\n";
                    } catch (Exception e) {
                        text = "<color=red>" + e.ToString() + "</color>\n";
                    }
                }
                // Components with neither errors nor Inspect output are left out; each shown one
                // gets an upper-case type header, and only the first of them also carries the
                // prefab guid.
                if (text != string.Empty || errors != string.Empty) {
                    tab.BodyText.text += "<b>[" + component.GetType().ToString().ToUpper();
                    if (printed_prefab_id && prefab != null) {
                        printed_prefab_id = false;
                        tab.BodyText.text += " - " + prefab.guid + "]</b>";
                    } else {
                        tab.BodyText.text += "]</b>";
                    }
                    if (errors != string.Empty) {
                        tab.BodyText.text += "\n" + errors;
                    }
                    if (text != string.Empty) {
                        tab.BodyText.text += "\n" + text + "\n";
                    }
                }
            }
        }
    }

    private void Inspect_Exit()
    {
        if (selectedObject != null)
        {
            // Every component on the object may react to InspectDeactivate; objects without a
            // receiver are not an error.
            selectedObject.SendMessage("InspectDeactivate", SendMessageOptions.DontRequireReceiver);
        }
        if (dialog != null)
            dialog.GetComponentInChildren<UITab>(includeInactive: true).Reset();
    }

    private void Inspect_Enter()
    {
        if (selectedObject != null)
        {
            // Sends the tab GameObject to InspectActivate so components can build their own
            // content in the dialog.
            selectedObject.SendMessage("InspectActivate", dialog.GetComponentInChildren<UITab>(includeInactive: true).gameObject, SendMessageOptions.DontRequireReceiver);
        }
    }

    /// <summary>
    /// Clears the tab and runs the activation message again so the selected object's components
    /// rebuild their content; the dialog must already exist.
    /// </summary>
    public void Inspect_Reload() {
        dialog.GetComponentInChildren<UITab>(includeInactive: true).Reset();
        Inspect_Enter();
    }
}
