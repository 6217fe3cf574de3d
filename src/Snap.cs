using UnityEngine;

public static class Snap
{
    /// <summary>
    /// Rounds each axis of the position to the nearest multiple of the grid's step on that axis;
    /// with grid (1.34, 1, 1) the point (2.1, 3.6, 0) gives (2.68, 4, 0).
    /// </summary>
    public static Vector3 To(Vector3 grid, Vector3 position)
    {
        return new Vector3(
            Mathf.Round(position.x / grid.x) * grid.x,
            Mathf.Round(position.y / grid.y) * grid.y,
            Mathf.Round(position.z / grid.z) * grid.z
        );
    }
}
