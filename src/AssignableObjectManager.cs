using System.Collections.Generic;
using UnityEngine;
using Vectrosity;

/// <summary>
/// Manages all things assignable.
/// </summary>
public class AssignableObjectManager {

    /// <summary>
    /// The object where assignments are currently being edited.
    /// </summary>
    private IAssignable selectedObject;

    /// <summary>
    /// List of all assignables ingame.
    /// </summary>
    private List<IAssignable> objects = new List<IAssignable>();

    /// <summary>
    /// Adjanceny list of all objects. If these were two-way pointers, this would have to be a hash table listing all objects in the ingame level. 
    /// Instead, we just use one adjacency list that contains every single assignment ingame.
    /// Any object selected will also have their assignments checked from that same list -
    /// since the two must be symmetrical (if A points to B B also points to A)
    /// </summary>
    private Dictionary<IAssignable, List<IAssignable>> edges = new Dictionary<IAssignable, List<IAssignable>>();

    private Dictionary<IAssignable, AssignmentDialog> dialogs = new Dictionary<IAssignable, AssignmentDialog>();

    private Dictionary<IAssignable, List<VectorLine>> lines = new Dictionary<IAssignable, List<VectorLine>>();

    /// <summary>
    /// Returns the live list when present, so changes to it alter the stored links. Otherwise it
    /// returns a new empty list.
    /// </summary>
    public List<IAssignable> GetEdges(IAssignable source)
    {
        if (edges.ContainsKey(source))
        {
            return edges[source];
        }
        return new List<IAssignable>();
    }

    /// <summary>
    /// Opens the edit window for the object that the player selected for assignment. Displays all items it can be assigned to.
    /// </summary>
    /// <param name="source"></param>
    public void EditAssignments(IAssignable source)
    {
        // Closing the previous selection destroys its dialogs and lines before new ones are built.
        // OnAssignment depends on this to refresh the view.
        if (selectedObject != null)
        {
            OnUnselected();
        }
        selectedObject = source;

        AssignmentDialog obj;
        //create source dialog
        obj = newdialog();
        dialogs[source] = obj;
        obj.IsSource(source);

        // A target dialog is made for every registered object the selection may link to, whether
        // or not a link already exists.
        foreach (IAssignable assignable in objects)
        {
            if (CanBeAssignedTo(selectedObject, assignable))
            {
                obj = newdialog();
                dialogs[assignable] = obj;
                obj.IsTarget(source, assignable);
            }
        }

        ShowAssignmentLines(selectedObject);
        // Escape closes the editor instead of its default action until OnUnselected clears this.
        Game.current.ui.escapeOverride = () => OnUnselected();
    }
    /// <summary>
    /// Closes the edit window.
    /// </summary>
    public void OnUnselected()
    {
        foreach (KeyValuePair<IAssignable, AssignmentDialog> obj in dialogs)
        {
            Object.Destroy(obj.Value.gameObject);
        }
        dialogs.Clear();
        selectedObject = null;
        HideAssignmentLines();
        Game.current.ui.escapeOverride = null;
    }

    /// <summary>
    /// Triggered by onclick actions from assignment dialogs. Adds or removes an assignment and
    /// reopens selection window.
    /// </summary>
    /// <param name="target"></param>
    public void OnAssignment(IAssignable target)
    {
        //Regardless whether this creates or deletes an edge (as tho ingame they are the same thing)
        //Then the edit assignment menu is opened again
        AddRemoveEdge(selectedObject, target);
        // Rebuilds every dialog and line so they reflect the toggled link.
        EditAssignments(selectedObject);
    }

    private AssignmentDialog newdialog()
    {
        GameObject dialog_prefab = Util.Create3D("UI/AssignmentDialog", Vector3.zero);
        return dialog_prefab.GetComponent<AssignmentDialog>();
    }
    /// <summary>
    /// Called when an object comes ingame. When players attempt to assign things,
    /// it will only bring the player to ones showing up on this list.
    /// </summary>
    /// <param name="obj"></param>
    public void Register(IAssignable obj)
    {
        if (obj == null)
        {
            Debug.LogError("obj null");
            return;
        }

        // Registering an object twice has no effect. An object added while editing gets a target
        // dialog at once.
        if (!objects.Contains(obj))
        {
            objects.Add(obj);
            if (selectedObject != null)
            {
                if (CanBeAssignedTo(selectedObject, obj))
                {
                    AssignmentDialog obj_dialog = newdialog();
                    dialogs[obj] = obj_dialog;
                    obj_dialog.IsTarget(selectedObject, obj);
                }
            }

        }
    }

    /// <summary>
    /// Removes this object from all lists and releases all pointers tied to it.
    /// </summary>
    /// <param name="obj"></param>
    public void Deregister(IAssignable obj)
    {
        if (obj == null)
        {
            Debug.LogError("obj null");
            return;
        }

        if (objects.Contains(obj))
        {
            objects.Remove(obj);
            if (selectedObject != null)
            {
                // Losing the selected object closes the editor. Losing a target drops its dialog
                // and rebuilds the editor.
                if (selectedObject == obj)
                {
                    OnUnselected();
                }
                else if (CanBeAssignedTo(selectedObject, obj))
                {
                    Object.Destroy(dialogs[obj].gameObject);
                    dialogs.Remove(obj);
                    EditAssignments(selectedObject);
                }
            }
        }
    }
    /// <summary>
    /// Loads assignments from a level file.
    /// </summary>
    /// <param name="assignments"></param>
    public void Load(List<Assignment> assignments)
    {
        // Entries whose GUIDs do not resolve, or whose objects lack an IAssignable, are skipped.
        // Links are written straight into edges in both directions; OnAssignment is not called on
        // either end.
        foreach (Assignment a in assignments)
        {
            Prefab obja = GUID.Fetch(a.a);
            Prefab objb = GUID.Fetch(a.b);
            if (obja != null && objb != null)
            {
                IAssignable assignablea = obja.GetComponent<IAssignable>();
                IAssignable assignableb = objb.GetComponent<IAssignable>();
                if (assignablea != null && assignableb != null)
                {
                    if (!edges.ContainsKey(assignablea))
                    {
                        edges[assignablea] = new List<IAssignable>();
                    }
                    if (!edges.ContainsKey(assignableb))
                    {
                        edges[assignableb] = new List<IAssignable>();
                    }
                    edges[assignablea].Add(assignableb);

                    edges[assignableb].Add(assignablea);
                }
            }
        }
    }

    /// <summary>
    /// Returns ALL assignments ingame. Used for saving.
    /// </summary>
    public List<Assignment> GetAllAssignments()
    {
        List<Assignment> assignments = new List<Assignment>();
        List<IAssignable> ignore = new List<IAssignable>();
        // Each link is stored in both directions, so every key is added to the ignore list once
        // its links are written. That way a pair A–B is saved once, from whichever end comes first.
        // Links that touch a KitchenZone are never written to the save.
        foreach (KeyValuePair<IAssignable, List<IAssignable>> kvp in edges)
        {
            if (!ignore.Contains(kvp.Key))
            {
                foreach (IAssignable value in kvp.Value)
                {
                    if (ignore.Contains(value))
                    {
                        continue;
                    }
                    if (kvp.Key is KitchenZone || value is KitchenZone)
                    {
                        continue;
                    }
                    assignments.Add(CreateAssignment(kvp.Key, value));
                }
                ignore.Add(kvp.Key);
            }

        }
        return assignments;
    }

    /// <summary>
    /// Gets all assignments made for this specific object.
    /// </summary>
    /// <param name="a"></param>
    /// <returns></returns>
    public List<Assignment> GetAssignments(IAssignable a)
    {
        List<Assignment> assignments = new List<Assignment>();
        if (edges.ContainsKey(a))
        {
            foreach (IAssignable b in edges[a])
            {
                assignments.Add(CreateAssignment(a, b));
            }
        }
        return assignments;
    }

    public List<GameObject> GetAssignedGameObjects(IAssignable a)
    {
        List<GameObject> objects = new List<GameObject>();
        if (edges.ContainsKey(a))
        {
            foreach (IAssignable b in edges[a])
            {
                objects.Add(b.gameObject);
            }
        }
        return objects;
    }
    /// <summary>
    /// Removes all assignments for a specific object.
    /// </summary>
    /// <param name="a"></param>
    public void RemoveAllAssignments(IAssignable a)
    {
        if (edges.ContainsKey(a))
        {
            //necessary code to duplicate copy
            List<IAssignable> copy = new List<IAssignable>();
            foreach (IAssignable b in edges[a])
            {
                copy.Add(b);
            }
            foreach (IAssignable b in copy)
            {
                RemoveEdge(a, b);
                HideAssignmentLines(b);
                // Lines for each former partner are redrawn only while the queues view is enabled.
                if (Game.current.ui.queuesController != null && Game.current.ui.queuesController.enabled)
                {
                    ShowAssignmentLines(b);
                }
            }
        }
        HideAssignmentLines(a);
    }

    /// <summary>
    /// Creates an assignment object that can be serialized/deserialized.
    /// </summary>
    /// <returns></returns>
    private Assignment CreateAssignment(IAssignable a, IAssignable b)
    {
        // Both objects must carry a Prefab component, whose guid identifies them in the level
        // file.
        return new Assignment(a.gameObject.GetComponent<Prefab>().guid, b.gameObject.GetComponent<Prefab>().guid);
    }

    /// <summary>
    /// Tries to add the edge between currently selected object and the target object. If an edge already exists, this method clears it, unassigning the objects.
    /// </summary>
    /// <param name="a"></param>
    /// <param name="b"></param>
    /// <returns></returns>
    public bool AddRemoveEdge(IAssignable a, IAssignable b)
    {
        if (EdgeExists(a, b))
        {
            return RemoveEdge(a, b);
        }
        else
        {
            return AddEdge(a, b);
        }
    }

    /// <summary>
    /// True if edge between 2 objects alrady exist.
    /// </summary>
    /// <param name="a"></param>
    /// <param name="b"></param>
    /// <returns></returns>
    public bool EdgeExists(IAssignable a, IAssignable b)
    {
        return edges.ContainsKey(a) && edges[a].Contains(b);
    }

    /// <summary>
    /// Attempts to add a forward edge. 
    /// </summary>
    public bool AddEdge(IAssignable a, IAssignable b, bool first = true)
    {
        if (a == null || b == null)
        {
            return false;
        }
        if (first)
        {
            if (!CanBeAssignedTo(a, b, true))
            {
                return false;
            }
        }
        if (!edges.ContainsKey(a))
        {
            edges[a] = new List<IAssignable>();
        }
        if (edges[a].Contains(b))
        {
            return false;
        }
        edges[a].Add(b);
        a.OnAssignment(b);
        if (first)
        {
            // Keeps the adjacency symmetric: if A lists B, B lists A. Both ends receive
            // OnAssignment.
            AddEdge(b, a, false);
        }
        return true;
    }

    /// <summary>
    /// Checks if objects CAN be assigned to each other.
    /// </summary>
    /// <param name="a"></param>
    /// <param name="b"></param>
    /// <param name="showDebug"></param>
    public bool CanBeAssignedTo(IAssignable a, IAssignable b, bool showDebug = false)
    {
        // Queue rules are written twice, once for each argument order, because callers pass the
        // pair either way round. A queue's first path point must lie within 10 units of the
        // object's position in x and y; z is ignored.
        if (a is SmartQueueGeometry && b is SmartObject)
        {
            if (!(b as SmartObject).acceptsQueueGeometry)
            {
                if (showDebug) { Debug.Log("SmartObject doesn't accept queue geometry."); }
                return false;
            }
            if (Vector2.Distance(b.gameObject.transform.position, (a as SmartQueueGeometry).path.First.Value) > 10.0f)
            {
                if (showDebug) { Debug.Log("队列太远。"); }
                return false;
            }
            SmartQueueGeometry queue = a as SmartQueueGeometry;
            List<System.Type> existing_assignments = new List<System.Type>();
            // If the queue already has managers, a new partner must be exactly the same runtime
            // type as one of their parents. For example, a queue held by one desk type cannot also
            // go to a gate.
            foreach (SmartQueueManager manager in SmartQueueManager.All(queue.queue))
            {
                existing_assignments.Add(manager.parent.GetType());
            }
            if (existing_assignments.Count > 0 && !existing_assignments.Contains(b.GetType()))
            {
                if (showDebug) { Debug.Log("队列只可分配于他人" + existing_assignments[0] + "。请先移除那些任务再继续。"); }
                return false;
            }
        }
        if (b is SmartQueueGeometry && a is SmartObject)
        {
            if (!(a as SmartObject).acceptsQueueGeometry)
            {
                if (showDebug) { Debug.Log("SmartObject doesn't accept queue geometry."); }
                return false;
            }
            if (Vector2.Distance(a.gameObject.transform.position, (b as SmartQueueGeometry).path.First.Value) > 10.0f)
            {
                if (showDebug) { Debug.Log("队列太远。"); }
                return false;
            }
            SmartQueueGeometry queue = b as SmartQueueGeometry;
            List<System.Type> existing_assignments = new List<System.Type>();
            foreach (SmartQueueManager manager in SmartQueueManager.All(queue.queue))
            {
                existing_assignments.Add(manager.parent.GetType());
            }
            if (existing_assignments.Count > 0 && !existing_assignments.Contains(a.GetType()))
            {
                if (showDebug) { Debug.Log("队列只可分配于他人" + existing_assignments[0] + "。请先移除那些任务再继续。"); }
                return false;
            }
        }
        // A desk already bound to one gate may not be linked to a different gate; relinking to its
        // own gate still passes. The check runs for both argument orders.
        if (a is GateAgentDesk && b is AircraftGate && (a as GateAgentDesk).gate != null && (a as GateAgentDesk).gate != b as AircraftGate)
        {
            if (showDebug) { Debug.Log("桌子已分配。"); }
            return false;
        }
        if (b is GateAgentDesk && a is AircraftGate && (b as GateAgentDesk).gate != null && (b as GateAgentDesk).gate != a as AircraftGate)
        {
            if (showDebug) { Debug.Log("桌子已分配。"); }
            return false;
        }
        // Final rule: b must be an instance of one of the types a lists in AssignableTo,
        // subclasses included. Only a is consulted here, so the result can differ when the
        // arguments are swapped.
        foreach (System.Type type in a.AssignableTo())
        {
            if (type.IsAssignableFrom(b.GetType()))
            {
                return true;
            }
        }
        if (showDebug) { Debug.Log(a.GetType().ToString() + "不可分配于" + b.GetType()); }
        return false;
    }

    /// <summary>
    /// Attempts to remove the existing edge, if any.
    /// </summary>
    /// <param name="a"></param>
    /// <param name="b"></param>
    /// <returns></returns>
    public bool RemoveEdge(IAssignable a, IAssignable b, bool first = true)
    {
        if (edges.ContainsKey(a))
        {
            edges[a].Remove(b);
            a.OnAssignment(b, false);
            if (first)
            {
                RemoveEdge(b, a, false);
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Draws highlight lines between the selected objects, and those to which they can be assigned to.
    /// </summary>
    public void ShowAssignmentLines(IAssignable assignable, bool show = true)
    {
        // Existing lines for this object are always cleared first, so repeated calls do not stack
        // duplicates.
        HideAssignmentLines(assignable);

        // Returns early only when nothing is selected and show is false; otherwise the lines are
        // drawn.
        if (selectedObject == null && !show)
        {
            return;
        }

        List<GameObject> gameobjects = GetAssignedGameObjects(assignable);
        foreach (GameObject target in gameobjects)
        {
            // The curve uses 99 segments, giving 100 points, which fits the capacity of 100 given
            // here.
            var line = new VectorLine("Assignment Line " + assignable.gameObject.name + "<->" + target.name,new List<Vector3>(100), 2.0f);

            // Vectrosity reads these as anchor, control, anchor, control. Both controls are the
            // same point, so the curve becomes a single arc bowing upward between the two objects.
            Vector3[] curvePoints = new Vector3[4];
            curvePoints[0] = GetAnchorPoint(target);
            curvePoints[1] = GetControlPoint(target, assignable.gameObject);
            curvePoints[2] = GetAnchorPoint(assignable.gameObject);
            curvePoints[3] = GetControlPoint(target, assignable.gameObject);
            line.lineType = LineType.Continuous;
            line.MakeCurve(curvePoints, 99);
            line.color = new Color32(255, 0, 0, 255);
            line.active = true;
            line.Draw3DAuto();
            // z = -1 and sorting order 32000 in the UI layer keep the line in front of level
            // sprites.
            line.rectTransform.gameObject.transform.position = new Vector3(line.rectTransform.gameObject.transform.position.x,
                line.rectTransform.gameObject.transform.position.y, -1.0f);
            line.rectTransform.gameObject.GetComponent<MeshRenderer>().sortingLayerName = "UI";
            line.rectTransform.gameObject.GetComponent<MeshRenderer>().sortingOrder = 32000;

            if (!lines.ContainsKey(assignable))
            {
                lines[assignable] = new List<VectorLine>();
            }
            lines[assignable].Add(line);
        }
    }

    /// <summary>
    /// A null source hides and destroys every line. Otherwise only that object's lines are
    /// destroyed, and its key stays in the dictionary.
    /// </summary>
    public void HideAssignmentLines(IAssignable source = null)
    {
        if (source == null)
        {
            foreach (IAssignable obj in lines.Keys)
            {
                foreach (VectorLine line in lines[obj])
                {
                    line.StopDrawing3DAuto();
                    line.active = false;
                }
                VectorLine.Destroy(lines[obj]);
                lines[obj].Clear();
            }
            lines.Clear();
        }
        else if (lines.ContainsKey(source))
        {
            foreach (VectorLine line in lines[source])
            {
                line.StopDrawing3DAuto();
                line.active = false;
            }
            VectorLine.Destroy(lines[source]);
            lines[source].Clear();
        }

    }
    
    /// <summary>
    /// Control point is the midpoint of the two anchors, raised by their distance. For anchors
    /// (0,0) and (4,0), the control is (2,4). If both anchors share an x, the point is also pushed
    /// left by the distance so the arc stays visible. For (0,0) and (0,6), the control is (-6,9).
    /// </summary>
    public static Vector3 GetControlPoint(GameObject obj1, GameObject obj2)
    {
        float distance = Vector3.Distance(GetAnchorPoint(obj1), GetAnchorPoint(obj2));
        Vector3 control = (GetAnchorPoint(obj1) + GetAnchorPoint(obj2)) / 2 + new Vector3(0, distance, 0);
        if (GetAnchorPoint(obj1).x == GetAnchorPoint(obj2).x)
        {
            control += new Vector3(-distance, 0, 0);
        }
        return control;
    }

    /// <summary>
    /// Prefers the sprite's bounds centre, then any renderer's bounds centre, then the transform
    /// position.
    /// </summary>
    public static Vector3 GetAnchorPoint(GameObject obj)
    {
        SpriteRenderer renderer = obj.GetComponent<SpriteRenderer>();
        if (renderer != null && renderer.sprite != null)
        {
            return renderer.bounds.center;
        }
        else if (obj.GetComponent<Renderer>() != null)
        {
            return obj.GetComponent<Renderer>().bounds.center;
        }
        else
        {
            return obj.gameObject.transform.position;
        }
    }
}
