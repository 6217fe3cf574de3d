// Stands in for Vectrosity's VectorLine: a line made of points, with width, colour and line type, kept on
// a GameObject of the line's name (with a RectTransform and a MeshRenderer). The Make methods fill its
// points; the Draw methods draw nothing visible.
using System.Collections.Generic;
using UnityEngine;

namespace Vectrosity
{
    public class VectorLine
    {
        private static Canvas s_canvas;
        private static readonly Dictionary<string, EndCap> endCaps = new Dictionary<string, EndCap>();

        private readonly GameObject m_gameObject;
        private Canvas m_canvas;

        public List<Vector3> points3;
        public List<Vector2> points2;
        public float lineWidth;
        public Color color = Color.white;
        public LineType lineType = LineType.Discrete;
        public string endCap;
        public bool active = true;
        public bool isAutoDrawing;

        public VectorLine(string name, List<Vector3> points, float width)
        {
            points3 = points;
            lineWidth = width;
            m_gameObject = new GameObject(name, typeof(RectTransform), typeof(MeshRenderer));
        }

        public VectorLine(string name, List<Vector2> points, float width)
        {
            points2 = points;
            lineWidth = width;
            m_gameObject = new GameObject(name, typeof(RectTransform), typeof(MeshRenderer));
        }

        /// <summary>
        /// The canvas that 2D lines are drawn on, made the first time it is asked for.
        /// </summary>
        public static Canvas canvas
        {
            get {
                if (s_canvas == null) {
                    var go = new GameObject("VectorCanvas", typeof(RectTransform));
                    s_canvas = go.AddComponent<Canvas>();
                }
                return s_canvas;
            }
        }

        public RectTransform rectTransform
        {
            get { return m_gameObject == null ? null : m_gameObject.GetComponent<RectTransform>(); }
        }

        public static void SetEndCap(string name, EndCap capType, Texture2D lineTexture, Texture2D frontTexture, Texture2D backTexture)
        {
            endCaps[name] = capType;
        }

        public void SetCanvas(Canvas canvas)
        {
            m_canvas = canvas;
            if (canvas != null && m_gameObject != null) {
                m_gameObject.transform.SetParent(canvas.transform, false);
            }
        }

        public void SetWidth(float width)
        {
            lineWidth = width;
        }

        public void Draw()
        {
        }

        public void Draw3D()
        {
        }

        public void Draw3DAuto()
        {
            isAutoDrawing = true;
        }

        public void StopDrawing3DAuto()
        {
            isAutoDrawing = false;
        }

        /// <summary>
        /// Sets the points to a circle around origin in the xy plane, of the given number of segments.
        /// </summary>
        public void MakeCircle(Vector3 origin, float radius, int segments)
        {
            var circle = new List<Vector3>(segments + 1);
            for (int i = 0; i <= segments; i++) {
                float a = 2f * Mathf.PI * i / segments;
                circle.Add(origin + new Vector3((float)System.Math.Cos(a) * radius, (float)System.Math.Sin(a) * radius, 0f));
            }
            SetPoints(circle);
        }

        /// <summary>
        /// Sets the points to the outline of the rectangle with corners bottomLeft and topRight (at
        /// bottomLeft's z).
        /// </summary>
        public void MakeRect(Vector3 bottomLeft, Vector3 topRight)
        {
            SetPoints(new List<Vector3> {
                bottomLeft,
                new Vector3(topRight.x, bottomLeft.y, bottomLeft.z),
                new Vector3(topRight.x, topRight.y, bottomLeft.z),
                new Vector3(bottomLeft.x, topRight.y, bottomLeft.z),
                bottomLeft,
            });
        }

        /// <summary>
        /// Sets the points to a Bezier curve of the given number of segments; curvePoints holds anchor,
        /// control, anchor, control.
        /// </summary>
        public void MakeCurve(Vector3[] curvePoints, int segments)
        {
            Vector3 p0 = curvePoints[0], p1 = curvePoints[1], p2 = curvePoints[3], p3 = curvePoints[2];
            var curve = new List<Vector3>(segments + 1);
            for (int i = 0; i <= segments; i++) {
                float t = (float)i / segments, u = 1f - t;
                curve.Add(u * u * u * p0 + 3f * u * u * t * p1 + 3f * u * t * t * p2 + t * t * t * p3);
            }
            SetPoints(curve);
        }

        public static void Destroy(ref VectorLine line)
        {
            if (line != null && line.m_gameObject != null) {
                Object.Destroy(line.m_gameObject);
            }
            line = null;
        }

        public static void Destroy(List<VectorLine> lines)
        {
            if (lines == null) {
                return;
            }
            foreach (var line in lines) {
                if (line != null && line.m_gameObject != null) {
                    Object.Destroy(line.m_gameObject);
                }
            }
        }

        // The path as a run of points, stored continuous or as segment pairs after the line type.
        private void SetPoints(List<Vector3> path)
        {
            var into = new List<Vector3>();
            if (lineType == LineType.Continuous) {
                into.AddRange(path);
            } else {
                for (int i = 0; i + 1 < path.Count; i++) {
                    into.Add(path[i]);
                    into.Add(path[i + 1]);
                }
            }
            if (points3 != null) {
                points3.Clear();
                points3.AddRange(into);
            } else {
                points2.Clear();
                into.ForEach(p => points2.Add(p));
            }
        }
    }
}
