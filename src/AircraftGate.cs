/*
 * Models an airport gate that one aircraft reserves, docks at and undocks from, with a jet bridge
 * and connector that rotate to make the link. Reserve, Dock, Undock and Release form the
 * aircraft-facing sequence. DockingAnimation chains two rotation coroutines and commits the docked
 * or undocked state only when both finish. Placement fixes the gate's docking points, bridge
 * angles and id. Construction registers it for desk assignments and functional checks.
 * IsFunctional and SecureAdjacentTaxiway both rely on AdjacentTaxiway, which looks up pathfinding
 * nodes at the gate's taxi markers. Save and load go through an inner data class.
 */
using Agent;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

[JsonObject(IsReference = true)]
public class AircraftGate : MonoBehaviour, IAssignable, IFunctionalObject, IJsonSaveable
{
    /// <summary>
    /// reservedBy is set by Reserve. dockedBy is set only when the docking animation completes and
    /// is cleared as soon as undocking starts.
    /// </summary>
    public Aircraft reservedBy;
    public Aircraft dockedBy;
    public List<GateAgentDesk> assignedDesks = new List<GateAgentDesk>();
    public List<RoadNode> hiddenTaxiNodes = new List<RoadNode>();
    /// <summary>
    /// Kept in step with assignedDesks by OnAssignment; IsFunctional reads this count, not the
    /// list.
    /// </summary>
    private int nAssignedDesks;
    /// <summary>
    /// -1 until OnPlacement assigns an id; the name shows "A?" while it is -1.
    /// </summary>
    private int id = -1;
    public ConnectorState connectorState;
    /// <summary>
    /// Filled in OnPlacement from the bridge and connector rotations at that moment; the docked
    /// angles are the undocked ones turned by a fixed amount.
    /// </summary>
    private Vector3 bridgeDockedAngles;
    private Vector3 bridgeUndockedAngles;
    private Vector3 connectorDockedAngles;
    private Vector3 connectorUndockedAngles;
    /// <summary>
    /// True only while an animation runs, so a gate loaded mid-animation can resume it.
    /// </summary>
    private bool isDocking;
    private bool isUndocking;

    public static List<AircraftGate> All => Game.current.AircraftGate_All;

    /// <summary>
    /// A gate is idle only with no reservation, no docked aircraft and the connector undocked, so a
    /// reservation alone makes it busy.
    /// </summary>
    public bool isIdle => reservedBy == null && dockedBy == null && connectorState == ConnectorState.Undocked;

    [NonSerialized] public Vector2 preDockingPosition;
    [NonSerialized] public Vector2 dockingPosition;
    [NonSerialized] public Vector2 lookAtPosition;
    [NonSerialized] public Vector2 paxEntryPosition;
    [NonSerialized] public PlaceableObject placeable_obj;
    public Transform bridge;
    public Transform connector;
    private TextMeshPro txtObject;
    public string name => "A" + (id == -1 ? "?" : id.ToString());
    public object GetData(object obj = null)
    {
        return new AircraftGateData()
        {
            id = id,
            reservedBy = reservedBy,
            dockedBy = dockedBy,
            nAssignedDesks = nAssignedDesks,
            connectorState = connectorState,
            assignedDesks = assignedDesks,
            isDocking = isDocking,
            isUndocking = isUndocking
        };
    }

    public void ReturnData(object obj)
    {
        // The object must be the AircraftGateData produced by GetData, or the cast gives null and
        // the next line throws.
        AircraftGateData data = obj as AircraftGateData;
        id = data.id;
        reservedBy = data.reservedBy;
        dockedBy = data.dockedBy;
        nAssignedDesks = data.nAssignedDesks;
        connectorState = data.connectorState;
        assignedDesks = data.assignedDesks;
        isDocking = data.isDocking;
        isUndocking = data.isUndocking;
        // Restoring the bridge pose is deferred to a post-configure hook. An interrupted animation
        // is restarted; otherwise the saved docked or undocked angles are applied directly.
        GameSerializer.postConfigureHooks.Add(() =>
        {
            if (isDocking || isUndocking)
            {
                DockingAnimation();
            }
            else if (connectorState == ConnectorState.Docked)
            {
                bridge.eulerAngles = bridgeDockedAngles;
                connector.eulerAngles = connectorDockedAngles;
            }
            else
            {
                bridge.eulerAngles = bridgeUndockedAngles;
                connector.eulerAngles = connectorUndockedAngles;
            }
        });
    }

    public void OnAssignment(IAssignable other, bool created)
    {
        if (other is GateAgentDesk)
        {
            if (created)
            {
                // Only GateAgentDesk links are counted. Creation adds to both the counter and the
                // list, and removal subtracts from both.
                nAssignedDesks++;
                assignedDesks.Add(other as GateAgentDesk);
            }
            else
            {
                nAssignedDesks--;
                assignedDesks.Remove(other as GateAgentDesk);
            }
        }
    }

    public List<Type> AssignableTo()
    {
        return new List<Type> { typeof(GateAgentDesk) };
    }

    public string Name => "Gate " + name;

    /// <summary>
    /// Large gates need three taxi nodes in front (taxi1–taxi3), small gates need two, matching the
    /// markers AdjacentTaxiway reads.
    /// </summary>
    int nRequiredTaxiNodes => Size == GateSize.Large ? 3 : 2;

    GameObject IAssignable.gameObject => gameObject;

    public List<string> FunctionalErrors { get; set; }

    GameObject IFunctionalObject.gameObject => gameObject;

    public bool IsFunctional(bool realtime = false)
    {
        // Without realtime, the error list from the last check is reused, so results go stale
        // until a realtime call rebuilds the list. The first call always recomputes because the
        // list starts null.
        if (!realtime && FunctionalErrors != null)
        {
            return FunctionalErrors.Count == 0;
        }
        FunctionalErrors = new List<string>();
        if (nAssignedDesks <= 0)
        {
            FunctionalErrors.Add("至少需要分配一个登机口代理台");
        }
        if (!placeable_obj.InSecureArea())
        {
            FunctionalErrors.Add("需要安全区域。");
        }
        // The count must match exactly. A small gate with only one usable node, for example, gets
        // this error.
        if (AdjacentTaxiway().Count != nRequiredTaxiNodes)
        {
            FunctionalErrors.Add("Requires " + nRequiredTaxiNodes +
                                 "x adjacent Taxiway in front.");
        }
        if (!HasRequiredDoor())
        {
            FunctionalErrors.Add("需要通往航站楼的登机口。");
        }
        return FunctionalErrors.Count == 0;
    }

    public GateSize Size
    {
        get
        {
            // Size comes from the GameObject name: any name containing "Large" is a large gate,
            // and every other name is small.
            return gameObject.name.Contains("Large")
                ? GateSize.Large
                : GateSize.Small;
        }
    }

    GameObject IJsonSaveable.gameObject => gameObject;

    public void InspectActivate(GameObject tab)
    {
        Game.current.assignments.ShowAssignmentLines(this, true);
        tab.GetComponent<UITab>().AddButton("分配至……",
            () => Game.current.assignments.EditAssignments(this));
    }

    public void InspectDeactivate()
    {
        Game.current.assignments.ShowAssignmentLines(this, false);
    }

    public string Inspect(GameObject tab)
    {
        string txt = "名称：" + name +
                     "\nReservedBy: " + (reservedBy == null ? "" : reservedBy.gameObject.name) +
                     "\nDockedBy: " + (dockedBy == null ? "" : dockedBy.gameObject.name) +
                     "\nState: " + connectorState +
                     "\nnAssignedDesks" + nAssignedDesks;

        return txt + "\n\n";
    }

    public enum ConnectorState
    {
        Undocked,
        Docked,
        Moving
    }

    public enum GateSize
    {
        Small,
        Large
    }

    private void Awake()
    {
        placeable_obj = GetComponent<PlaceableObject>();
    }

    private void Start()
    {
        // Create text overlay
        GameObject txtExport = Util.Create3D("TextMeshOverlay", new Vector3(0, 0, -0.1f), gameObject);
        txtObject = txtExport.GetComponent<TextMeshPro>();
        txtObject.anchor = TMP_Compatibility.AnchorPositions.Center;
        txtObject.fontStyle = FontStyles.Bold;
        txtObject.alignment = TextAlignmentOptions.Midline;
        txtObject.color = Color.white;
        txtObject.renderer.sortingLayerName = "Entities";
        txtObject.renderer.sortingOrder = -30975;
        // Large gates get a bigger text box and font than small ones; both sizes are in world
        // units.
        if (gameObject.name.Contains("Large"))
        {
            txtObject.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 3f);
            txtObject.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 2.75f);
            txtObject.fontSize = 18;
        }
        else
        {
            txtObject.fontSize = 13;
            txtObject.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 1.844f);
            txtObject.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 1.547f);
        }

        txtObject.transform.SetParent(gameObject.transform);
        // The label sits at the prefab's "text" marker, with rotation reset so it is not tilted
        // with the gate.
        txtObject.transform.localPosition = (Vector2)placeable_obj.GetMarker("text").position;
        txtObject.transform.localEulerAngles = new Vector3(0, 0, 0);

        SetText();
    }

    private void SetText()
    {
        if (txtObject == null)
        {
            return;
        }
        txtObject.gameObject.name = "Gate " + name + " Text";
        txtObject.text = name;
    }

    private void SetDockingPositions()
    {
        // Marker 0 is the docking point in local space. The look-at point is one unit further
        // along local y, and the pre-docking point is at local y = -2 in line with it. All three
        // are turned into world space by the gate's position and rotation.
        Vector2 dockPos = placeable_obj.Markers()[0].position;
        Vector2 dockLookAtPos = new Vector2(placeable_obj.Markers()[0].position.x,
            placeable_obj.Markers()[0].position.y + 1);
        Vector2 preDockPos = new Vector2(placeable_obj.Markers()[0].position.x, -2.0f);
        dockingPosition = transform.position + transform.localRotation * dockPos;
        lookAtPosition = transform.position + transform.localRotation * dockLookAtPos;
        preDockingPosition = transform.position + transform.localRotation * preDockPos;
        paxEntryPosition = placeable_obj.GetMarker("pax_spawn").worldPosition();
    }

    public void OnPlacement()
    {
        SetDockingPositions();

        bridgeUndockedAngles = bridge.eulerAngles;
        connectorUndockedAngles = connector.eulerAngles;
        // The docked poses are the current poses turned 110° for the bridge and 120° for the
        // connector, wrapped into 0–360. For example, an undocked bridge at 300° gives 410 % 360 =
        // 50°.
        bridgeDockedAngles = bridge.eulerAngles + new Vector3(0, 0, 110);
        connectorDockedAngles = connector.eulerAngles + new Vector3(0, 0, 120);
        bridgeDockedAngles.z = bridgeDockedAngles.z % 360;
        connectorDockedAngles.z = connectorDockedAngles.z % 360;

        // The id is picked before this gate joins All; its own id is still -1 then, so it cannot
        // block any number.
        id = FindNextID();
        All.Add(this);
    }

    public void OnConstructionComplete()
    {
        Game.current.assignments.Register(this);
        FunctionalObjectManager.Register(this);
        SetText();
        if (placeable_obj != null)
        {
            placeable_obj.destructValidations.Add(canBeDestroyed);
        }
    }

    private string canBeDestroyed()
    {
        // Counts every finished gate in All, this one included. Deletion is refused only when at
        // most one remains and the master schedule has any flight; null means deletion is allowed.
        if (All.Count((gate) => gate.placeable_obj.constructionState == PlaceableObject.ConstructionState.Finished) <= 1
            && Game.current.flightScheduler.MasterFlightSchedule.Count > 0)
        {
            return "Cannot delete with flights scheduled for this gate.";
        }
        return null;
    }

    private int FindNextID()
    {
        int[] idList = All.Select(e => e.id).ToArray();
        // Returns the smallest positive id not in use. With gates 1, 2 and 4, it returns 3.
        for (int i = 1; ; i++)
        {
            if (!idList.Contains(i))
            {
                return i;
            }
        }
    }

    private void OnDestroy()
    {
        // During a scene teardown started by GameLoader.RestartClean, cleanup is skipped because
        // the whole game is being discarded.
        if (Game.isQuitting)
        {
            return;
        }

        if (txtObject != null)
        {
            Destroy(txtObject);
        }
        All.Remove(this);
        // Every scheduled flight that points at this gate is told the gate is gone before the gate
        // leaves the registries.
        foreach (var flight in Game.current.flightScheduler.MasterFlightSchedule)
        {
            if (flight.gate == this)
            {
                flight.OnGateDestroyed();
            }
        }

        FunctionalObjectManager.UnRegister(this);
        Game.current.assignments.RemoveAllAssignments(this);
        Game.current.assignments.Deregister(this);
    }

    private void OnDrawGizmos()
    {
        // Show docking position
        SetDockingPositions();
        Gizmos.color = Color.blue;
        Gizmos.DrawSphere((Vector3)dockingPosition + Vector3.forward, 1.00f);
        Gizmos.DrawSphere((Vector3)lookAtPosition + Vector3.forward, 1.00f);
        Gizmos.DrawSphere((Vector3)preDockingPosition + Vector3.forward, 1.00f);

        // Show pax entry point
        Gizmos.color = Color.green;
        Gizmos.DrawSphere((Vector3)paxEntryPosition + Vector3.forward, 0.8f);
    }

    public Vector2 ParkingPosition(Aircraft aircraft)
    {
        PlaceableObject obj = aircraft.gameObject.GetComponent<PlaceableObject>();
        // The aircraft's own marker 0, turned by the gate's rotation, is subtracted so that marker
        // lands exactly on dockingPosition.
        return dockingPosition - (Vector2)(transform.rotation * obj.Markers()[0].position);
    }

    public bool IsBigEnough(Aircraft aircraft_resource)
    {
        // An aircraft needing a small gate fits any gate; one needing a large gate fits only large
        // gates.
        if (aircraft_resource.MinGateSize == GateSize.Small ||
            aircraft_resource.MinGateSize == GateSize.Large && Size == GateSize.Large)
        {
            return true;
        }

        return false;
    }

    public bool Reserve(Aircraft aircraft)
    {
        // Reserving again for the same aircraft succeeds without changes; any other aircraft gets
        // the gate only when it is idle.
        if (reservedBy == aircraft)
        {
            return true;
        }
        if (isIdle)
        {
            reservedBy = aircraft;
            return true;
        }
        return false;
    }

    public bool Release(Aircraft aircraft)
    {
        if (reservedBy == aircraft)
        {
            reservedBy = null;
            return true;
        }
        return false;
    }

    public bool Dock(Aircraft aircraft)
    {
        if (dockedBy == aircraft)
        {
            return true;
        }
        if (reservedBy == aircraft && connectorState == ConnectorState.Undocked)
        {
            DockingAnimation();
            return true;
        }
        return false;
    }

    public bool Undock(Aircraft aircraft)
    {
        // Undocking needs the same aircraft to hold both the reservation and the dock with the
        // connector fully docked. The reservation is kept and must be dropped with Release.
        if (reservedBy == aircraft && dockedBy == aircraft && connectorState == ConnectorState.Docked)
        {
            DockingAnimation();
            return true;
        }
        return false;
    }

    private void DockingAnimation()
    {
        // Docking runs when already docking (resume) or when undocked: bridge first, then
        // connector. The undocking branch clears dockedBy at once and runs the reverse order:
        // connector first, then bridge.
        if (isDocking || connectorState == ConnectorState.Undocked)
        {
            MotorEnabled();
            isDocking = true;
            StartCoroutine(RotateBridge(() =>
            {
                StartCoroutine(RotateConnector((() =>
                {
                    OnDocked();
                })));
            }));
        }
        else if (isUndocking || connectorState == ConnectorState.Docked)
        {
            dockedBy = null;
            isUndocking = true;
            MotorEnabled();
            StartCoroutine(RotateConnector((() =>
            {
                StartCoroutine(RotateBridge((() =>
                {
                    OnUndocked();
                })));
            })));
        }
    }

    private void OnDocked()
    {
        isDocking = false;
        // The aircraft counts as docked only now, once both rotations have finished.
        dockedBy = reservedBy;
        connectorState = ConnectorState.Docked;
        MotorDisabled();
    }

    private void OnUndocked()
    {
        isUndocking = false;
        connectorState = ConnectorState.Undocked;
        MotorDisabled();
    }

    private void MotorEnabled()
    {
        AkSoundEngine.PostEvent("JetWay_Start", gameObject);
    }

    private void MotorDisabled()
    {
        AkSoundEngine.PostEvent("JetWay_Stop", gameObject);
    }

    private IEnumerator RotateBridge(Action nextAction = null)
    {
        Vector3 target = isDocking ? bridgeDockedAngles : bridgeUndockedAngles;
        Vector3 start = bridge.eulerAngles;
        // diff is the remaining angle in the direction of motion, unwrapped across 0°. Docking
        // from 300° to 50° gives 50 − 300 = −250, and adding 360 gives 110.
        float diff = isDocking ? target.z - bridge.eulerAngles.z : bridge.eulerAngles.z - target.z;
        if (diff < -180f)
        {
            diff += 360f;
        }
        // Each frame turns the bridge by GameTimer.Speed degrees, so a 110° swing at speed 1 takes
        // about 110 frames. When diff is not positive, the loop is skipped.
        for (float i = 0.000f; i < diff; i += GameTimer.Speed)
        {
            bridge.eulerAngles = start + new Vector3(0, 0, isDocking ? i : -i);
            yield return null;
        }

        // The loop can stop short of or past the target, so the exact angle is set before the next
        // step is chained.
        bridge.eulerAngles = target;
        if (nextAction != null)
        {
            nextAction.Invoke();
        }

        yield return null;
    }

    private IEnumerator RotateConnector(Action nextAction = null)
    {
        Vector3 target = isDocking ? connectorDockedAngles : connectorDockedAngles + new Vector3(0, 0, -10);
        Vector3 start = connector.eulerAngles;
        float diff = isDocking ? target.z - connector.eulerAngles.z : connector.eulerAngles.z - target.z;
        if (diff < -180f)
        {
            diff += 360f;
        }
        // The connector turns at a fifth of the bridge's rate per frame.
        for (float i = 0.000f; i < diff; i += 0.200f * GameTimer.Speed)
        {
            connector.eulerAngles = start + new Vector3(0, 0, isDocking ? i : -i);
            yield return null;
        }

        connector.eulerAngles = target;
        if (nextAction != null)
        {
            nextAction.Invoke();
        }

        yield return null;
    }

    private class AircraftGateData
    {
        public int id;
        public Aircraft reservedBy;
        public Aircraft dockedBy;
        public int nAssignedDesks;
        public List<Flight> flights;
        public ConnectorState connectorState;
        public List<GateAgentDesk> assignedDesks;
        public bool isDocking;
        public bool isUndocking;
    }

    public CooperativeAstar.CellDirection DisallowedDirectionAfterUndock()
    {
        // Each facing maps to one forbidden exit direction. Any facing other than Front, Left or
        // Back gives South.
        if (placeable_obj.facing == PlaceableObject.Orientation.Front)
        {
            return CooperativeAstar.CellDirection.West;
        }

        if (placeable_obj.facing == PlaceableObject.Orientation.Left)
        {
            return CooperativeAstar.CellDirection.North;
        }

        if (placeable_obj.facing == PlaceableObject.Orientation.Back)
        {
            return CooperativeAstar.CellDirection.East;
        }

        return CooperativeAstar.CellDirection.South;
    }

    public bool SecureAdjacentTaxiway(out List<CooperativeAstar.NCKey> reservation, Aircraft aircraft)
    {
        reservation = new List<CooperativeAstar.NCKey>();
        foreach (RoadNode node in AdjacentTaxiway())
        {
            // Taxi nodes with no pathfinder node are skipped and get no reservation.
            CooperativeAstar.Node apath_node = Game.current.Map().vehiclePathfinder.map.GetNode(node, false);
            if (apath_node != null)
            {
                var reservations =
                    CooperativeAstar.ReservationTable.instance.AllFutureCollisions(apath_node,
                        GameTimer.CurrentTimeStep, 1000);
                // A collision within the next 1000 time steps or a lock on the node fails the
                // whole call. Nothing is registered then, though the out list keeps any keys
                // collected so far.
                if (reservations.Count > 0 ||
                    CooperativeAstar.ReservationTable.instance.IsNodeLockedForMe(apath_node, GameTimer.CurrentTimeStep,
                        aircraft))
                {
                    return false;
                }

                reservation.Add(new CooperativeAstar.NCKey(apath_node, GameTimer.CurrentTimeStep, true));
                reservation.Add(new CooperativeAstar.NCKey(apath_node, GameTimer.CurrentTimeStep + 1, true));
            }
        }
        // Each usable node is held for the current and the next time step, registered together for
        // this aircraft.
        CooperativeAstar.ReservationTable.instance.Register(reservation, aircraft);
        return true;
    }

    private bool HasRequiredDoor()
    {
        Vector2 doorPos = Game.current.WorldToGameCoords(placeable_obj.GetMarker("door").worldPosition());
        // A one-unit square at the door marker is probed with layer mask 512. A hit whose object
        // name contains the door substring satisfies the check.
        Collider2D[] colliders = Util.RaycastArea(new Rect(doorPos, Vector2.one), 512);
        foreach (Collider2D col in colliders)
        {
            if (col.gameObject.name.Contains("门"))
            {
                return true;
            }
        }

        return false;
    }

    public List<RoadNode> AdjacentTaxiway()
    {
        // The vehicle graph is initialized before the lookups so RoadNode.At reflects the current
        // map.
        Game.current.Map().vehiclePathfinder.map.InitializeGraph();
        Vector2 taxi1 = Game.current.WorldToGameCoords(placeable_obj.GetMarker("taxi1").worldPosition());
        Vector2 taxi2 = Game.current.WorldToGameCoords(placeable_obj.GetMarker("taxi2").worldPosition());
        List<RoadNode> nodes = new List<RoadNode>();
        RoadNode node1 = RoadNode.At(taxi1);
        // A marker counts only if a node exists there, is a taxiway and is not hidden, so the
        // result holds zero to three nodes.
        if (node1 != null && node1.isTaxi && !node1.hidden)
        {
            nodes.Add(node1);
        }

        RoadNode node2 = RoadNode.At(taxi2);
        if (node2 != null && node2.isTaxi && !node2.hidden)
        {
            nodes.Add(node2);
        }

        if (Size == GateSize.Large)
        {
            Vector2 taxi3 = Game.current.WorldToGameCoords(placeable_obj.GetMarker("taxi3").worldPosition());
            RoadNode node3 = RoadNode.At(taxi3);
            if (node3 != null && node3.isTaxi && !node3.hidden)
            {
                nodes.Add(node3);
            }
        }
        return nodes;
    }
}
