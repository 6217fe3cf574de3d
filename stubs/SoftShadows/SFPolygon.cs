// Stands in for Super Fast Soft Shadows' SFPolygon: the shadow-casting outlines of an object, kept as
// paths of points. Path 0 is the polygon's own outline; added paths follow it, and index() counts the
// added paths from 0 (so the path it finds is RemovePath(index + 1)). No shadow is drawn.
using System.Collections.Generic;
using UnityEngine;

public class SFPolygon : MonoBehaviour
{
    private readonly List<Vector2[]> paths = new List<Vector2[]> { new Vector2[0] };

    public void AddPath(Vector2[] path)
    {
        paths.Add(path);
    }

    public void RemovePath(int index)
    {
        if (index > 0 && index < paths.Count)
        {
            paths.RemoveAt(index);
        }
    }

    /// <summary>
    /// Removes the added paths, keeping the polygon's own outline.
    /// </summary>
    public void ClearPaths()
    {
        paths.RemoveRange(1, paths.Count - 1);
    }

    /// <summary>
    /// The position among the added paths of the first one with the same points, or -1.
    /// </summary>
    public int index(Vector2[] path)
    {
        for (int i = 1; i < paths.Count; i++)
        {
            if (SamePoints(paths[i], path))
            {
                return i - 1;
            }
        }
        return -1;
    }

    private static bool SamePoints(Vector2[] a, Vector2[] b)
    {
        if (a == null || b == null || a.Length != b.Length)
        {
            return false;
        }
        for (int i = 0; i < a.Length; i++)
        {
            if (a[i] != b[i])
            {
                return false;
            }
        }
        return true;
    }
}
