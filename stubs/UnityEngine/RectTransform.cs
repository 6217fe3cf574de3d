// Stands in for the Unity engine's UnityEngine.RectTransform: the Transform of a UI element, a
// rectangle sized and anchored in its parent's rectangle. Nothing is laid out or drawn.
namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public enum Axis { Horizontal = 0, Vertical = 1 }

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        Vector2 ParentSize { get { var p = parentT as RectTransform; return (object)p == null ? Vector2.zero : p.Size; } }
        internal Vector2 Size
        {
            get { var ps = ParentSize; return new Vector2(ps.x * (anchorMax.x - anchorMin.x), ps.y * (anchorMax.y - anchorMin.y)) + sizeDelta; }
        }

        // Where the anchors put the pivot, in the parent's local space.
        Vector2 AnchorReference
        {
            get {
                var p = parentT as RectTransform;
                if ((object)p == null) return Vector2.zero;
                var ps = p.Size;
                float ax = anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x, ay = anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y;
                return new Vector2((ax - p.pivot.x) * ps.x, (ay - p.pivot.y) * ps.y);
            }
        }

        /// <summary>
        /// Unity keeps anchoredPosition and moves the object when its anchors or its parent's size
        /// change, but this stub keeps localPosition, so anchoredPosition shifts instead.
        /// </summary>
        public Vector2 anchoredPosition
        {
            get { return (Vector2)localPosition - AnchorReference; }
            set { var r = AnchorReference; localPosition = new Vector3(value.x + r.x, value.y + r.y, localPosition.z); }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            var ps = ParentSize;
            var sd = sizeDelta;
            if (axis == Axis.Horizontal) sd.x = size - ps.x * (anchorMax.x - anchorMin.x);
            else sd.y = size - ps.y * (anchorMax.y - anchorMin.y);
            sizeDelta = sd;
        }

        /// <summary>
        /// A null or short array throws here, whereas Unity logs an error and returns.
        /// </summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            var s = Size;
            float x0 = -pivot.x * s.x, y0 = -pivot.y * s.y, x1 = x0 + s.x, y1 = y0 + s.y;
            fourCornersArray[0] = TransformPoint(new Vector3(x0, y0, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(x0, y1, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(x1, y1, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(x1, y0, 0f));
        }
    }
}
