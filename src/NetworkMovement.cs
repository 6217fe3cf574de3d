/*
 * Moves an object along a conveyer path between two network endpoints, one grid cell at a time,
 * reserving each next cell in c2 before stepping into it. Start finds the path and locates the
 * current cell on it, and Update then reserves and moves. Reaching the last cell calls onArrival.
 * Failing to find the current cell on the path, or standing on a cell whose c2.data entry is 1,
 * calls onArrivalFailure. Either way the component destroys itself and OnDestroy releases its
 * reservations. Visibility follows the underground layer toggle, and OnSubgraphChanged makes the
 * path be recomputed at the next cell boundary.
 */
using System.Collections.Generic;
using UnityEngine;

public class NetworkMovement : MonoBehaviour
{
    public NetworkAttachable.Endpoint startEndpoint;
    public NetworkAttachable.Endpoint targetEndpoint;
    /// <summary>
    /// Added to every path cell to get the world target. Awake randomizes it to x in 0.4–0.6 and y
    /// in 0.6–0.8.
    /// </summary>
    public Vector2 offset;

    SpriteRenderer renderer;
    BoxCollider2D collider;

    public bool resetPosition;
    List<Vector2> path = new List<Vector2>();

    /// <summary>
    /// Holds at most one cell, because each new reservation first releases the old ones.
    /// </summary>
    List<Vector2> reservations = new List<Vector2>();
    bool pathDirty;

    int pathIndex;
    Vector2 nextPathPosition, nextPosition;
    Vector2 currentPosition { get { return Game.current.WorldToGameCoords(transform.position); } }

    /// <summary>
    /// Set when the object may move toward nextPosition, either after reserving the next cell or
    /// after finding that the cell is not free.
    /// </summary>
    bool hasReservation;

    public System.Action<NetworkAttachable.Endpoint> onArrival, onArrivalFailure;

    UndergroundLayerDelegate toggleVisibility;

    void Awake()
    {
        renderer = GetComponent<SpriteRenderer>();
        collider = GetComponent<BoxCollider2D>();

        SetVisibility(UndergroundLayer.isActive);
        // The delegate is stored so that OnDestroy can unsubscribe the same instance.
        UndergroundLayer.onToggle += toggleVisibility = (bool enabled) =>
        {
            SetVisibility(enabled);
        };

        offset = new Vector2(UnityEngine.Random.Range(0.4f, 0.6f), UnityEngine.Random.Range(0.6f, 0.8f));
    }

    void SetVisibility(bool enabled)
    {
        renderer.enabled = enabled;

        if (collider != null)
            collider.enabled = enabled;

        if (enabled)
        {
            // While the underground layer is active the object draws above entities with a very
            // high sorting order.
            renderer.sortingLayerName = "AboveEntities";
            renderer.sortingOrder = 32000;
        }
        else
        {
            renderer.sortingLayerName = "Entities";
        }
    }

    void Start()
    {
        if (resetPosition)
        {
            transform.position = startEndpoint.position;
        }

        // The path is searched over Conveyer cells from the start endpoint to the target. The
        // object's current cell must lie on it, or the move fails at once.
        Game.current.Map().pathfinder.find(ref path, Cell.Property.Conveyer, startEndpoint.position, targetEndpoint.position, false);

        if ((pathIndex = path.IndexOf(currentPosition)) == -1)
        {
            OnArrivalFailure();
            return;
        }

        // The index is clamped so that a one-cell path targets its only cell rather than indexing
        // past the end.
        nextPathPosition = path[Mathf.Min(pathIndex + 1, path.Count - 1)];
        nextPosition = nextPathPosition + offset;
    }

    void OnArrivalFailure()
    {
        onArrivalFailure?.Invoke(targetEndpoint);
        Destroy(this);
    }

    void OnArrivalSuccess()
    {
        SetVisibility(false);
        onArrival?.Invoke(targetEndpoint);
        Destroy(this);
    }

    void OnPool()
    {
        SetVisibility(true);
        Destroy(this);
    }

    void OnDestroy()
    {
        // Nothing is unsubscribed or released while the game is quitting.
        if (Game.isQuitting)
            return;

        UndergroundLayer.onToggle -= toggleVisibility;

        reservations.ForEach(e => Game.current.c2.release(e));
        reservations.Clear();
    }

    public string Inspect(GameObject tab)
    {
        return "hasReservation: " + hasReservation
            + "\nnextPosition: " + nextPosition
            + "\ncurrPosition: " + currentPosition
            + "\npathIndex: " + pathIndex + "/" + path.Count
            + "\nreservations: " + reservations.Count;
    }

    public void OnSubgraphChanged() => pathDirty = true;

    void Update()
    {
        if (!hasReservation)
        {
            // c2.data is indexed [y][x] with the coordinates truncated to int. The target endpoint
            // cell never counts as free, so the final step releases old reservations and moves in
            // without reserving.
            var isFree = Game.current.c2.data[(int)nextPathPosition.y][(int)nextPathPosition.x] == 0 && nextPathPosition != targetEndpoint.position;

            if (isFree && Game.current.c2.can_reserve(nextPathPosition))
            {
                reservations.ForEach(e => Game.current.c2.release(e));
                reservations.Clear();

                Game.current.c2.reserve(nextPathPosition);
                reservations.Add(nextPathPosition);
                hasReservation = true;
            }
            else if (!isFree)
            {
                reservations.ForEach(e => Game.current.c2.release(e));
                reservations.Clear();
                hasReservation = true;
            }
        }

        if (hasReservation)
        {
            // Moves at 3 units per GameTimer tick, and counts anything within 0.01 as having
            // reached the cell.
            transform.position = Vector3.MoveTowards(transform.position, nextPosition, 3f * GameTimer.tick);
            if (Vector3.Distance(transform.position, nextPosition) < 0.01f)
            {
                pathIndex++;
                // Arrival succeeds on reaching the last path cell. With 5 cells, reaching index 4
                // sets pathIndex to 4, and 4 + 1 >= 5 triggers success.
                if ((pathIndex + 1) >= path.Count)
                {
                    OnArrivalSuccess();
                    return;
                }

                if (CheckIfOffMap()) return;

                nextPathPosition = path[pathIndex + 1];
                nextPosition = nextPathPosition + offset;
                // The next cell must be reserved again in the following Update before the object
                // moves on.
                hasReservation = false;

                // Repathing happens only at a cell boundary, while the object sits exactly on a
                // path cell.
                if (pathDirty)
                    LateRepath();
            }
        }
    }

    void LateRepath()
    {
        pathDirty = false;

        if (CheckIfOffMap()) return;

        List<Vector2> newPath = null;

        // The full start-to-target path is recomputed first. The current index is kept only if the
        // current cell still lies on the new path.
        Game.current.Map().pathfinder.find(ref newPath, Cell.Property.Conveyer, startEndpoint.position, targetEndpoint.position, false);
        if (newPath.Count == 0)
        {
            UnityEngine.Debug.Log("E_NOPATH..");
            return;
        }

        // Can simply swap
        if (newPath.Contains(currentPosition))
        {
            path = newPath;
            pathIndex = newPath.IndexOf(currentPosition);
            nextPathPosition = path[Mathf.Min(pathIndex + 1, path.Count - 1)];
            nextPosition = nextPathPosition + offset;
            UnityEngine.Debug.Log("UPDATE PATH: " + path.Count);
        }
        // See if we have to repath from current position to the new end with less effort
        else
        {
            // Otherwise the rest of the old path is scanned for a cell whose c2.data entry is 1.
            // If one is found, a route is searched from the current cell straight to the target.
            for (int i = pathIndex + 1; i < path.Count; ++i)
            {
                if (Game.current.c2.data[(int)path[i].y][(int)path[i].x] == 1)
                {
                    List<Vector2> reroutePath = null;

                    Game.current.Map().pathfinder.find(ref reroutePath, Cell.Property.Conveyer, currentPosition, targetEndpoint.position, false);
                    if (reroutePath.Count == 0)
                    {
                        UnityEngine.Debug.Log("E_NOPATH..");
                        return;
                    }

                    UnityEngine.Debug.Log("RE-ROUTING..");
                    path = reroutePath;
                    pathIndex = 0;
                    nextPathPosition = path[1];
                    nextPosition = nextPathPosition + offset;
                }
            }
        }
    }

    bool CheckIfOffMap()
    {
        // A c2.data value of 1 under the object ends the move as a failure.
        if (Game.current.c2.data[(int)currentPosition.y][(int)currentPosition.x] == 1)
        {
            OnArrivalFailure();
            return true;
        }

        return false;
    }
}
