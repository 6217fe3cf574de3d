// Stands in for DOTween's DG.Tweening.Plugins.Core.PathCore.Path: the path of a path tween, from the
// target's start position through the waypoints, straight (Linear) or as a Catmull-Rom spline through
// them (CatmullRom, sampled `resolution` times per segment). Points are found by fraction of its length.
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening.Plugins.Core.PathCore
{
    public class Path
    {
        public PathType type;
        public Vector3[] wps;
        public float length;

        private readonly List<Vector3> points = new List<Vector3>();
        private readonly List<float> distances = new List<float>();
        // The distance along the path of each of wps.
        private float[] wpDistances;

        public Path(PathType type, Vector3[] waypoints, int resolution)
        {
            this.type = type;
            wps = waypoints;
            int n = wps.Length;
            wpDistances = new float[n];
            if (n == 0)
            {
                return;
            }
            points.Add(wps[0]);
            distances.Add(0f);
            for (int i = 0; i < n - 1; i++)
            {
                if (type == PathType.CatmullRom && resolution > 1)
                {
                    Vector3 p0 = i > 0 ? wps[i - 1] : wps[i];
                    Vector3 p3 = i < n - 2 ? wps[i + 2] : wps[i + 1];
                    for (int s = 1; s <= resolution; s++)
                    {
                        Add(CatmullRom(p0, wps[i], wps[i + 1], p3, (float)s / resolution));
                    }
                }
                else
                {
                    Add(wps[i + 1]);
                }
                wpDistances[i + 1] = length;
            }
        }

        /// <summary>
        /// The point at fraction perc (clamped to 0..1) of the path's length.
        /// </summary>
        public Vector3 GetPoint(float perc)
        {
            if (points.Count == 0)
            {
                return Vector3.zero;
            }
            float d = Mathf.Clamp01(perc) * length;
            int lo = 0, hi = points.Count - 1;
            // The last point whose distance is at most d.
            while (lo < hi)
            {
                int mid = (lo + hi + 1) / 2;
                if (distances[mid] <= d)
                {
                    lo = mid;
                }
                else
                {
                    hi = mid - 1;
                }
            }
            if (lo >= points.Count - 1)
            {
                return points[points.Count - 1];
            }
            float span = distances[lo + 1] - distances[lo];
            return span <= 0f ? points[lo] : Vector3.Lerp(points[lo], points[lo + 1], (d - distances[lo]) / span);
        }

        /// <summary>
        /// The index in wps of the last waypoint reached at fraction perc of the path.
        /// </summary>
        public int WaypointIndexAt(float perc)
        {
            float d = Mathf.Clamp01(perc) * length + 0.0001f;
            int index = 0;
            for (int i = 1; i < wpDistances.Length; i++)
            {
                if (wpDistances[i] <= d)
                {
                    index = i;
                }
            }
            return index;
        }

        private void Add(Vector3 point)
        {
            length += Vector3.Distance(points[points.Count - 1], point);
            points.Add(point);
            distances.Add(length);
        }

        private static Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
        {
            float t2 = t * t, t3 = t2 * t;
            return 0.5f * ((2f * p1) + (p2 - p0) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 + (3f * p1 - p0 - 3f * p2 + p3) * t3);
        }
    }
}
