/*
 * Defines two serializable data holders: Glyph2D, with four corner positions and four UV
 * coordinates, and Mesh_Extents, a min and max pair of 2D points with a readable ToString.
 */
using System;
using UnityEngine;
using UnityEngine.Serialization;

#pragma warning disable 0108 // Disable warning: member hides inherited member; missing new keyword


namespace TMPro
{
    #region Data Structures
    [System.Serializable]
    public class Glyph2D
    {
        public Vector3 bottomLeft;
        public Vector3 topLeft;
        public Vector3 bottomRight;
        public Vector3 topRight;
        public Vector2 uv0;
        public Vector2 uv1;
        public Vector2 uv2;
        public Vector2 uv3;
    }

    [System.Serializable]
    public struct Mesh_Extents
    {
        public Vector2 min;
        public Vector2 max;

        public Mesh_Extents(Vector2 min, Vector2 max)
        { this.min = min; this.max = max; }

        public override string ToString()
        {
            // Each coordinate is shown with two decimals, e.g. "Min (0.00, -1.50)   Max (3.25,
            // 4.00)".
            return "Min (" + min.x.ToString("f2") + ", " + min.y.ToString("f2") + ")   Max (" + max.x.ToString("f2") + ", " + max.y.ToString("f2") + ")";
        }
    }
    #endregion
}
