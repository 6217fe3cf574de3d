using System;
using System.Collections.Generic;
using Agent;
using MonsterLove.StateMachine;
using UnityEngine;

/// <summary>
/// Garage for service vehicles: each slot holds one baggage car or fuel truck bought through the
/// HangarMenu. Parked vehicles wait inside, hidden, until a job of their kind is queued; then the
/// hangar hands it over and the vehicle pulls out onto the road in front of the door. Vehicles
/// with no more work drive home and park again.
/// </summary>
public class Hangar : MonoBehaviour, IJsonSaveable, IFunctionalObject
{
    /// <summary>
    /// Number of vehicle slots; the menu shows at most five.
    /// </summary>
    public int slots = 5;

    private class Slot
    {
        public string name;
        public string prefab;
        public string type;
        public HangarVehicle vehicle;
    }

    private class HangarData
    {
        public List<Slot> slots;
    }

    private List<Slot> m_slots = new List<Slot>();
    private int next_dispatch_at;

    GameObject IJsonSaveable.gameObject => gameObject;
    GameObject IFunctionalObject.gameObject => gameObject;
    public List<string> FunctionalErrors { get; set; }

    private Slot GetSlot(int slot)
    {
        while (m_slots.Count <= slot) m_slots.Add(null);
        return m_slots[slot];
    }

    public bool IsSlotFilled(int slot)
    {
        return GetSlot(slot) != null;
    }

    public string GetName(int slot)
    {
        return IsSlotFilled(slot) ? m_slots[slot].name : null;
    }

    public string GetPrefab(int slot)
    {
        return IsSlotFilled(slot) ? m_slots[slot].prefab : null;
    }

    /// <summary>
    /// False once the slot's vehicle no longer exists; the menu then shows it as deleted.
    /// </summary>
    public bool CanRemoveSlot(int slot)
    {
        return IsSlotFilled(slot) && m_slots[slot].vehicle != null;
    }

    /// <summary>
    /// Fetches a vehicle of the prefab into the slot and parks it inside. The price is charged by
    /// the menu.
    /// </summary>
    public void AddSlot(int slot, string name, string prefab, Type type)
    {
        if (IsSlotFilled(slot)) return;
        GameObject obj = ObjectPool.current.Fetch(prefab, true, o => o.transform.position = Bay());
        if (obj == null || obj.GetComponent(type) == null)
        {
            Debug.LogError("Hangar cannot make a " + type + " from " + prefab);
            if (obj != null) ObjectPool.current.Dispose(obj);
            return;
        }
        HangarVehicle hv = obj.GetComponent<HangarVehicle>();
        if (hv == null) hv = obj.AddComponent<HangarVehicle>();
        hv.m_hangar = this;
        hv.m_slot = slot;
        m_slots[slot] = new Slot { name = name, prefab = prefab, type = type.FullName, vehicle = hv };
        Park(hv);
    }

    /// <summary>
    /// Empties the slot and returns its vehicle to the pool; a job it was running fails. The refund
    /// is paid by the menu.
    /// </summary>
    public void RemoveSlot(int slot)
    {
        if (!IsSlotFilled(slot)) return;
        HangarVehicle hv = m_slots[slot].vehicle;
        m_slots[slot] = null;
        if (hv == null) return;
        // A job it had only reserved goes back to the queue for another vehicle.
        Task task = hv.vehicle.task;
        if (task != null && task.isStarted && !task.isDone) task.Fail();
        else if (task != null && !task.isDone)
        {
            task.isReserved = false;
            task.agent = null;
            Game.current.tasks.Enqueue(task.type, task, task.priority);
        }
        ObjectPool.current.Dispose(hv.gameObject);
    }

    /// <summary>
    /// Called when a vehicle has driven back inside: it stops and is hidden until its next job.
    /// </summary>
    public void Park(HangarVehicle hv)
    {
        hv.isParked = true;
        hv.vehicle.fsm.ChangeState(BaseAgent.State.None, StateTransition.Overwrite, true);
        hv.transform.position = Bay();
        hv.gameObject.SetActive(false);
    }

    public bool HasLuggageCar()
    {
        string luggageCar = typeof(LuggageCar).FullName;
        foreach (Slot s in m_slots)
        {
            if (s != null && s.type == luggageCar && s.vehicle != null) return true;
        }
        return false;
    }

    /// <summary>
    /// Road or taxiway nodes on the row of tiles just outside the door, which faces the way the
    /// hangar faces.
    /// </summary>
    public List<RoadNode> AdjacentRoadnodes()
    {
        PlaceableObject po = GetComponent<PlaceableObject>();
        Rect rect = po.GetRect();
        Vector2 forward = po.forward;
        List<RoadNode> nodes = new List<RoadNode>();
        foreach (Vector2 tile in Util.RectToVector2(rect))
        {
            Vector2 front = tile + forward;
            if (rect.Contains(front)) continue;
            RoadNode node = RoadNode.At(front);
            if (node != null && !nodes.Contains(node)) nodes.Add(node);
        }
        return nodes;
    }

    public bool IsFunctional(bool realtime = false)
    {
        if (!realtime && FunctionalErrors != null) return FunctionalErrors.Count == 0;
        FunctionalErrors = new List<string>();
        if (GetComponent<PlaceableObject>().constructionState != PlaceableObject.ConstructionState.Finished)
            FunctionalErrors.Add("需要建筑完成。");
        if (AdjacentRoadnodes().Count == 0)
            FunctionalErrors.Add("必须面对滑行道或道路放置。");
        return FunctionalErrors.Count == 0;
    }

    /// <summary>
    /// Once a game minute, each parked vehicle tries to reserve a job from its queue; with one, it
    /// is shown and pulls out to the road, where it starts that job.
    /// </summary>
    void Update()
    {
        if (GameTimer.Speed == 0 || !Game.isLoaded || GameTimer.Minute < next_dispatch_at) return;
        next_dispatch_at = GameTimer.Minute + 1;
        if (m_slots.Count == 0 || !IsFunctional(false)) return;

        foreach (Slot s in m_slots)
        {
            HangarVehicle hv = s == null ? null : s.vehicle;
            if (hv == null || !hv.isParked || hv.isInTransition || hv.gameObject.activeSelf) continue;
            Task task;
            if (Game.current.tasks.ReserveJob(hv.vehicle, out task))
            {
                hv.vehicle.task = task;
                hv.vehicle.hasInitialTask = true;
                hv.transform.position = Bay();
                hv.gameObject.SetActive(true);
                hv.StartCoroutine(hv.Transition_Active());
            }
        }
    }

    /// <summary>
    /// Where parked vehicles stand: the middle of the hangar.
    /// </summary>
    private Vector3 Bay()
    {
        return GetComponent<Renderer>().bounds.center;
    }

    void OnConstructionComplete()
    {
        if (!ObjectCache.instance.hangars.Contains(this)) ObjectCache.instance.hangars.Add(this);
        FunctionalObjectManager.Register(this);
    }

    void OnDestroy()
    {
        if (Game.isQuitting) return;
        ObjectCache.instance.hangars.Remove(this);
        FunctionalObjectManager.UnRegister(this);
        // The vehicles go with the hangar, wherever they are.
        for (int i = 0; i < m_slots.Count; i++) RemoveSlot(i);
    }

    public object GetData(object obj = null)
    {
        return new HangarData { slots = m_slots };
    }

    public void ReturnData(object obj)
    {
        m_slots = (obj as HangarData).slots ?? new List<Slot>();
    }

    /// <summary>
    /// The inspector's button opens the HangarMenu, which sits hidden in the UI canvas.
    /// </summary>
    public void InspectActivate(GameObject tab)
    {
        HangarMenu menu = Game.current.ui.transform.parent.gameObject.GetComponentInChildren<HangarMenu>(true);
        if (menu != null) tab.GetComponent<UITab>().AddButton("载具", () => menu.ShowDialog(this));
    }
}
