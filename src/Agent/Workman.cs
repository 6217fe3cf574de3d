/*
 * Worker agent driven by state-machine enter routines. Waiting tries to reserve a job and, failing
 * that, walks once to the closest Deliveries zone; if a later retry also fails, it goes through
 * Unable, then Idle, and back to Waiting. Each finished task counts toward skill, which scales
 * construction and movement speed. GetData and ReturnData save and restore per-worker fields, and
 * OnPool resets them for reuse.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Agent {
  public class Workman : Staff {
    /// <summary>
    /// Shared by all workers and filled only while empty in Awake, so the three sprites are loaded
    /// once; DoWorkAnimation picks one at random.
    /// </summary>
    public static List<Sprite> Tools = new List<Sprite> ();
    public float minMovementSpeed = 2f;
    public float maxMovementSpeed = 5f;
    public float minConstructionSpeed = 1f;
    public float maxConstructionSpeed = 3f;
    public float movementSpeed;
    public float constructionSpeed;
    private bool useFF = true;
    private int n_jobs_done;
    public List<string> mySupplies = new List<string> ();
    private Vector3 idleWalkPosition = Vector3.zero;
    /// <summary>
    /// Set on entering ReturnToHome and cleared on entering a task, so Waiting sends an idle worker
    /// home once before falling back to Unable.
    /// </summary>
    private bool hasReturnedHome;

    [System.NonSerialized]
    public SpriteRenderer ConstructionTool;

    public Workman () : base () { }

    /// <summary>
    /// Jobs done divided by 100 and clamped to 0..1, so 50 jobs gives 0.5 and 100 or more gives 1.
    /// </summary>
    public float skill {
      get { return Mathf.Clamp01 (n_jobs_done / 100f); }
    }

    public override void OnSpawn () {
      base.OnSpawn ();

    }

    public override void OnPool () {
      base.OnPool ();
      // A new list rather than Clear, so a list already handed out by GetData keeps its contents.
      mySupplies = new List<string> ();
      idleWalkPosition = Vector3.zero;
      n_jobs_done = 0;
      hasReturnedHome = false;

      constructionSpeed = minConstructionSpeed;
      movementSpeed = minMovementSpeed;
    }

    /// <summary>
    /// Lets the movement manager pass through walls, use diagonals and skip path smoothing, and
    /// starts the worker in Waiting.
    /// </summary>
    protected override void Awake () {
      base.Awake ();
      initialState = BaseAgent.State.Waiting;

      mm.canWalkThroughWalls = true;
      mm.hackNoForces = true;
      mm.diagonalsEnabled = true;
      mm.smoothPath = false;

      movementSpeed = minMovementSpeed;
      constructionSpeed = minConstructionSpeed;

      StopCoroutine (MonitorTasks_routine);

      if (Tools.Count == 0) {
        Tools.Add (SpriteManager.Get ("Screwdriver"));
        Tools.Add (SpriteManager.Get ("Wrench"));
        Tools.Add (SpriteManager.Get ("Hammer"));
      }
    }

    protected class WorkmanAgentData : StaffAgentData {
      public float movementSpeed;
      public float constructionSpeed;
      public List<string> mySupplies;

      public int n_jobs_done;
      public Vector3 idleWalkPosition;
      public bool hasReturnedHome;
    }

    /// <summary>
    /// Reuses the given object or makes a new one, lets the base fill its own fields, then adds the
    /// worker fields; mySupplies is stored by reference.
    /// </summary>
    public override object GetData (object obj = null) {
      WorkmanAgentData data;
      if (obj == null) {
        data = new WorkmanAgentData ();
      } else {
        data = obj as WorkmanAgentData;
      }
      data = base.GetData (data) as WorkmanAgentData;

      data.movementSpeed = movementSpeed;
      data.constructionSpeed = constructionSpeed;
      data.mySupplies = mySupplies;

      data.n_jobs_done = n_jobs_done;
      data.idleWalkPosition = idleWalkPosition;
      data.hasReturnedHome = hasReturnedHome;

      return data;
    }

    /// <summary>
    /// Mirrors GetData; obj must be a WorkmanAgentData, or the cast yields null and the reads below
    /// throw.
    /// </summary>
    public override void ReturnData (object obj) {
      base.ReturnData (obj);
      WorkmanAgentData data = obj as WorkmanAgentData;

      movementSpeed = data.movementSpeed;
      constructionSpeed = data.constructionSpeed;
      mySupplies = data.mySupplies;

      n_jobs_done = data.n_jobs_done;
      idleWalkPosition = data.idleWalkPosition;
      hasReturnedHome = data.hasReturnedHome;
    }

    public override string Inspect (GameObject tab) {
      // Empty strings stand in when there is no task or no supply.
      string s = base.Inspect (tab)
        + "\n" + "技能:" + skill + "\n" + "已返家:" + hasReturnedHome + "\n"
        + "工作:" + ((task == null) ? string.Empty : task.ToString ()) + "\n"
        + "补给:" + ((mySupplies.Count > 0) ? mySupplies [0] : string.Empty) + "\n";
      return s;
    }

    public bool HasSupplies (string name) {
      return mySupplies.Contains (name.ToString ());
    }

    /// <summary>
    /// Routes the task's outcome, failure to Idle and completion to TaskCompleted, before starting
    /// it.
    /// </summary>
    public override IEnumerator Task_Enter () {
      hasReturnedHome = false;
      task.onFailState = BaseAgent.State.Idle;
      task.onDoneState = BaseAgent.State.TaskCompleted;
      
      task.Start();

      yield break;
    }

    /// <summary>
    /// Skill rises before anything else. A fired worker then leaves; otherwise it goes straight to
    /// its next reserved job, or steps to the nearest walkable cell and idles.
    /// </summary>
    public IEnumerator TaskCompleted_Enter () {
      IncrementSkills ();

      if (isFired) {
        fsm.ChangeState (BaseAgent.State.LeaveAirport, MonsterLove.StateMachine.StateTransition.Overwrite, false);
        yield break;
      }
      if (Game.current.tasks.ReserveJob (this, out task)) {
        fsm.ChangeState (BaseAgent.State.Task, MonsterLove.StateMachine.StateTransition.Overwrite, true);
      } else {
        mm.MoveToNearestWalkable (MovementManager.NavigationStates.Walk);
        while (!mm.isOnLocation)
          yield return null;
        fsm.ChangeState (BaseAgent.State.Idle, false);
      }
    }
    /// <summary>
    /// Drifts 0.1 units per second, scaled by game speed, toward a jittered point; MoveTowards
    /// lands exactly on the target, which ends the loop.
    /// </summary>
    public override IEnumerator Idle_Enter () {
      mm.StopImmediate ();
      SetRandomWalk ();
      while (transform.position != idleWalkPosition) {
        transform.position = Vector3.MoveTowards (transform.position, idleWalkPosition, Time.deltaTime * 0.1f * GameTimer.instance.SpeedMultiplier ());
        yield return null;
      }
      fsm.ChangeState (BaseAgent.State.Waiting, false);
    }

    public IEnumerator Waiting_Enter () {
      if (isFired) {
        fsm.ChangeState (BaseAgent.State.LeaveAirport, MonsterLove.StateMachine.StateTransition.Overwrite, false);
        yield break;
      }

      // One frame passes before asking for a job.
      yield return null;
      if (Game.current.tasks.ReserveJob (this, out task)) {
        fsm.ChangeState (BaseAgent.State.Task, MonsterLove.StateMachine.StateTransition.Overwrite, true);
      } else {
        if (!hasReturnedHome)
          fsm.ChangeState (BaseAgent.State.ReturnToHome, false);
        else
          fsm.ChangeState (BaseAgent.State.Unable, false);
      }
    }

    public IEnumerator ReturnToHome_Enter () {
      // Set before the zone check, so a missing or empty zone still sends the next Waiting to
      // Unable instead of repeating this state.
      hasReturnedHome = true;
      var zone = Zone.GetClosestZone (transform.position, Zone.ZoneType.Deliveries);
      if (zone == null || zone.coordinates.Count == 0) {
        ChangeState (BaseAgent.State.Waiting);
        yield break;
      }

      yield return mm.EfficientWalk (zone.coordinates [UnityEngine.Random.Range (0, zone.coordinates.Count)], null);

      ChangeState (BaseAgent.State.Waiting);
    }

    /// <summary>
    /// Waits five game minutes, then Idle leads back to Waiting, giving a periodic retry.
    /// </summary>
    public override IEnumerator Unable_Enter () {
      yield return Util.WaitForGameMinutes (5f);
      ChangeState (BaseAgent.State.Idle);
      yield return null;
    }

    /// <summary>
    /// Example: at 40 jobs skill is 0.4, so construction speed is 0.4 × (3 − 1) + 1 = 1.8 and
    /// movement speed is 0.4 × (5 − 2) + 2 = 3.2 with the default bounds.
    /// </summary>
    void IncrementSkills () {
      n_jobs_done++;
      constructionSpeed = skill * (maxConstructionSpeed - minConstructionSpeed) +
        minConstructionSpeed;
      movementSpeed = skill * (maxMovementSpeed - minMovementSpeed) +
        minMovementSpeed;
      mm.speed = movementSpeed;
    }

    public void SetRandomWalk () {
      // Converts the position to game coordinates and back to get a world point for the current
      // cell, then adds up to ±0.25 in x and y.
      Vector3 gtw = Game.current.GameToWorldCoords (Game.current.WorldToGameCoords (transform.position), 0.5f, float.PositiveInfinity);
      Vector3 randomness = new Vector2 (Random.Range (-0.25f, 0.25f), Random.Range (-0.25f, 0.25f));
      idleWalkPosition = gtw + randomness;
      OnMovement (randomness);
    }

    /// <summary>
    /// Builds the tool lazily as a child sprite offset by (0.25, 0.25) with a random tool sprite.
    /// </summary>
    public void DoWorkAnimation () {
      if (ConstructionTool == null) {
        GameObject o = new GameObject ("Tool", new System.Type [] { typeof (SpriteRenderer) });
        o.transform.SetParent (transform);
        o.transform.localPosition = new Vector2 (0.25f, 0.25f);
        ConstructionTool = o.GetComponent<SpriteRenderer> ();
        ConstructionTool.sprite = Tools [Random.Range (0, Tools.Count)];
      }
      ConstructionTool.enabled = true;
      // t follows a sine wave from 0 to 1, so the tool swings between 35 and −35 degrees; at t =
      // 0.5 it is upright.
      float t = (Mathf.Sin (Time.time * GameTimer.Speed * Mathf.PI * 2f) + 1f) / 2f;
      ConstructionTool.transform.eulerAngles = Vector3.Lerp (new Vector3 (0, 0, 35f), new Vector3 (0, 0, -35f), t);
    }

    /// <summary>
    /// Only hides the tool, so the next DoWorkAnimation reuses it.
    /// </summary>
    public void KillWorkAnimation () {
      if (ConstructionTool != null) {
        ConstructionTool.enabled = false;
      }
    }
  }
}
