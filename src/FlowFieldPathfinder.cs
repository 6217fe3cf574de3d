using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Keeps the map's flow fields, one per zone, object or project id, each leading walkers from any
/// cell to its destination cells. Fields are built and adjusted by jobs on a worker thread, one job
/// at a time, since they share the generator and the cells' integration values.
/// </summary>
public class FlowFieldPathfinder
{
    public static FlowFieldPathfinder Instance;

    public Dictionary<int, FlowField> storedFlowFieldsPerZone = new Dictionary<int, FlowField>();
    public FlowFieldGenerator flowFieldGenerator;

    private List<ThreadedJob> jobs = new List<ThreadedJob>();
    private bool isRunning;

    /// <summary>
    /// Direction codes of FlowFieldGenerator as steps: 0 stay, 1 +y, 2 -y, 3 +x, 4 +x+y, 5 +x-y,
    /// 6 -x, 7 -x+y, 8 -x-y.
    /// </summary>
    private static readonly Vector2[] directions = {
        Vector2.zero, new Vector2(0, 1), new Vector2(0, -1), new Vector2(1, 0), new Vector2(1, 1),
        new Vector2(1, -1), new Vector2(-1, 0), new Vector2(-1, 1), new Vector2(-1, -1)
    };

    public FlowFieldPathfinder()
    {
        Instance = this;
        flowFieldGenerator = new FlowFieldGenerator(new IntegrationFieldGenerator());
    }

    /// <summary>
    /// Queues a new field towards the destinations, stored under id when done; a request for the
    /// same id still waiting in the queue is replaced. Jobs run in the order they come, so the
    /// fields rebuilt after a change replace those repaired for the cells it changed.
    /// </summary>
    public void FindPath(List<Cell> destinations, int id, string modifier = null, string tag = null)
    {
        ThreadedJob running = isRunning ? jobs[0] : null;
        jobs.RemoveAll(j => j != running && j is SearchPathJob && ((SearchPathJob)j).zoneIndex == id);
        jobs.Add(new SearchPathJob(destinations, id, this, modifier, tag));
    }

    /// <summary>
    /// Queues the repair of the stored fields around a cell whose walking changed.
    /// </summary>
    public void TileChanged(Cell cell)
    {
        if (storedFlowFieldsPerZone.Count > 0)
        {
            jobs.Add(new FlowFieldChangeJob(cell, this));
        }
    }

    public void RemoveFlowfieldByID(int id)
    {
        storedFlowFieldsPerZone.Remove(id);
    }

    /// <summary>
    /// A field has been stored under id; it is kept until it is replaced or removed.
    /// </summary>
    public void PathFinished(int id)
    {
        storedFlowFieldsPerZone[id].expires_at = float.PositiveInfinity;
    }

    /// <summary>
    /// The stored fields were adjusted; agents read them afresh on their next step.
    /// </summary>
    public void PathsChanged()
    {
    }

    /// <summary>
    /// Called every frame by the map: starts the oldest job, or finishes it once its thread is done.
    /// </summary>
    public void Update()
    {
        if (jobs.Count == 0)
        {
            return;
        }
        if (!isRunning)
        {
            jobs[0].Start();
            isRunning = true;
        }
        else if (jobs[0].Update())
        {
            isRunning = false;
            jobs.RemoveAt(0);
        }
    }

    /// <summary>
    /// Clamps a coordinate moved along dx (a column) or dy (a row) to the map.
    /// </summary>
    public void CheckIfOutOfGrid(ref int value, int dx, int dy)
    {
        int max = (dx != 0 ? Game.current.size_x : Game.current.size_y) - 1;
        value = Mathf.Clamp(value, 0, max);
    }

    /// <summary>
    /// A walkway's entrance may be entered from outside the walkway, or along it.
    /// </summary>
    public bool CheckIfRightSideOfEntree(Cell from, Cell entree)
    {
        return !from._walkway || from._walkwayEntree;
    }

    /// <summary>
    /// The unit direction the field gives at the agent's cell, aimed at the centre of the next cell;
    /// zero with no field, off the field, or at a destination, where the agent has arrived.
    /// </summary>
    public void AgentGetFlowVector(Agent.MovementManager agent, ref Vector2 desiredFlowValue, FlowField flowField)
    {
        desiredFlowValue = Vector2.zero;
        Vector2 position = agent.Position();
        if (flowField == null || !position.IsValidMapPosition())
        {
            return;
        }
        if (flowField.DestinationsInclude(position))
        {
            agent.Arrived();
            return;
        }
        int code = flowField.Get((int)position.y, (int)position.x);
        if (code <= 0 || code >= directions.Length)
        {
            return;
        }
        Vector2 target = Game.current.GameToWorldCoords(position + directions[code]);
        desiredFlowValue = (target - (Vector2)agent.MyTransform.position).normalized;
    }
}
