/*
 * Moves a vehicle between its hangar and the road network. Transition_Active slides it out to the
 * first road node next to the hangar and sets its state machine to Idle. Transition_Park, started
 * by OnHome, slides it back to the hangar centre and hands it to Hangar.Park. While either move
 * runs, the vehicle's state machine is held in None and transition records which move is underway,
 * so ReturnData can resume it after a load.
 */
using System.Collections;
using Agent;
using CooperativeAstar;
using UnityEngine;

public class HangarVehicle : MonoBehaviour, IJsonSaveable
{
    public Hangar m_hangar;
    public Vehicle vehicle;
    public int m_slot;
    public bool isInTransition { get { return transition != 0; } }
    /// <summary>
    /// 0 when resting, 1 while pulling out and 2 while pulling in, as Inspect reports.
    /// </summary>
    private int transition;
    public bool isParked = true;
    private class HangarVehicleData {
        public Hangar m_hangar;
        public int m_slot;
        public bool isParked;
        public int transition;
    }
    public void OnPool() {
        m_hangar = null;
        isParked = true;
    }

    public void OnHome() {
        StartCoroutine(Transition_Park());
    }

    public object GetData(object obj = null) {
        return new HangarVehicleData {
                                         m_hangar = m_hangar,
                                         m_slot = m_slot,
                                         isParked = isParked,
                                         transition = transition
                                     };
    }

    public void ReturnData(object obj) {
        var d = obj as HangarVehicleData;
        m_hangar = d.m_hangar;
        m_slot = d.m_slot;
        isParked = d.isParked;
        transition = d.transition;
        // vehicle is read again before use, because the coroutines started below depend on it.
        vehicle = GetComponent<Vehicle>();
        // A parked vehicle is briefly activated so OnSpawn runs on load, then hidden again unless it was pulling out.
        if (isParked) {
            gameObject.SetActive(true);
            vehicle.SendMessage("OnSpawn", SendMessageOptions.DontRequireReceiver);
            if (transition != 1) gameObject.SetActive(false);
        }
        // Resumes an interrupted move from wherever the vehicle was saved.
        if (transition == 1) StartCoroutine(Transition_Active());
        else if (transition == 2) StartCoroutine(Transition_Park());
    }

    private void Awake() {
        vehicle = GetComponent<Vehicle>();
    }

    GameObject IJsonSaveable.gameObject => gameObject;

    public string Inspect(GameObject tab) {
        string s = "Transition: ";
        if (transition == 0) s += "active or parked";
        else if (transition == 1) s += "pulling out to Active";
        else s += "pulling in to Park";
        s += "\nParked: " + isParked;
        return s;
    }

    public IEnumerator Transition_Active()
    {
        transition = 1;
        // isParked stays true until the vehicle reaches the road, so a save taken mid-move reloads
        // it as parked with transition 1, which ReturnData keeps active.
        isParked = true;
        vehicle.fsm.ChangeState(BaseAgent.State.None);
        var mm = vehicle.GetComponent<VehicleMovement>();
        while (m_hangar.AdjacentRoadnodes().Count == 0) yield return Util.WaitForGameMinutes(5);
        // Reached only once the hangar has an adjacent road node, which the loop above polls for
        // every five game minutes. The first such node is the exit target.
        Vector3 target = m_hangar.AdjacentRoadnodes()[0].VisualCenter();
        const float SPEED = 2f;
        while (Vector3.Distance(transform.position, target) > 0.01f)
        {
            // Moves SPEED times GameTimer.tick per frame, while the heading turns toward the
            // target by a Slerp factor of GameTimer.tick.
            transform.position = Vector3.MoveTowards(
                transform.position,
                target,
                SPEED * GameTimer.tick);
            mm.Forward = Vector3.Slerp(mm.Forward, (target - transform.position).normalized, GameTimer.tick);
            yield return null;
        }
        isParked = false;
        vehicle.fsm.ChangeState(BaseAgent.State.Idle);
        transition = 0;
    }
    public IEnumerator Transition_Park()
    {
        transition = 2;
        // isParked goes false at once while pulling in, so a save taken mid-move skips the parked
        // branch of ReturnData and the park move restarts.
        isParked = false;
        vehicle.fsm.ChangeState(BaseAgent.State.None);
        var mm = vehicle.GetComponent<VehicleMovement>();
        Vector3 target = m_hangar.GetComponent<Renderer>().bounds.center;
        const float SPEED = 2f;
        while (Vector3.Distance(transform.position, target) > 0.01f)
        {
            transform.position = Vector3.MoveTowards(
                transform.position,
                target,
                SPEED * GameTimer.tick);
            mm.Forward = Vector3.Slerp(mm.Forward, (target - transform.position).normalized, GameTimer.tick);
            yield return null;
        }
        isParked = true;
        // Hands the vehicle back to the hangar only after it has reached the centre.
        m_hangar.Park(this);
        transition = 0;
    }
}
