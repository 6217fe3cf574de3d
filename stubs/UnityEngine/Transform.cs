// Stands in for the Unity engine's UnityEngine.Transform: position, rotation and scale of a
// GameObject relative to its parent, and the list of its children.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Keeps each GameObject's local position, rotation and scale with links to its parent and
    /// children; world position, rotation and scale are worked out on each read by walking up the
    /// parent chain, and world writes are converted back through the parent. Reparenting keeps the
    /// world pose unless told not to, and it passes on the object's activity when the move changes
    /// whether the object is active in the hierarchy. Unlike Unity, where they are public, root,
    /// lossyScale, TransformPoint, InverseTransformPoint and SetSiblingIndex are internal here.
    /// </summary>
    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal List<Transform> children = new List<Transform>();
        internal Vector3 lp = Vector3.zero;
        internal Quaternion lr = Quaternion.identity;
        internal Vector3 ls = Vector3.one;

        // Takes over this transform's place when a GameObject gets a RectTransform.
        internal Transform ReplaceWith(Transform t)
        {
            go.components.Remove(t);
            go.components[go.components.IndexOf(this)] = t;
            t.parentT = parentT; t.children = children; t.lp = lp; t.lr = lr; t.ls = ls;
            if ((object)parentT != null) parentT.children[parentT.children.IndexOf(this)] = t;
            foreach (var c in children) c.parentT = t;
            destroyed = true;
            return t;
        }

        public Transform parent { get { return parentT; } set { SetParent(value, true); } }
        internal Transform root { get { var t = this; while ((object)t.parentT != null) t = t.parentT; return t; } }

        public void SetParent(Transform parent) { SetParent(parent, true); }
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if ((object)parent != null && parent.destroyed) parent = null;
            if (ReferenceEquals(parent, parentT)) return;
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            bool was = go.activeInHierarchy;
            if ((object)parentT != null) parentT.children.Remove(this);
            parentT = parent;
            if ((object)parent != null) parent.children.Add(this);
            if (worldPositionStays) {
                position = wp;
                rotation = wr;
                var ps = (object)parent == null ? Vector3.one : parent.lossyScale;
                ls = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
            }
            if (was != go.activeInHierarchy) go.Propagate(!was);
        }

        public Vector3 localPosition { get { return lp; } set { lp = value; } }
        public Quaternion localRotation { get { return lr; } set { lr = value; } }
        public Vector3 localScale { get { return ls; } set { ls = value; } }
        public Vector3 localEulerAngles { get { return lr.eulerAngles; } set { lr = Quaternion.Euler(value); } }

        public Vector3 position
        {
            get { return (object)parentT == null ? lp : parentT.TransformPoint(lp); }
            set { lp = (object)parentT == null ? value : parentT.InverseTransformPoint(value); }
        }
        public Quaternion rotation
        {
            get { return (object)parentT == null ? lr : parentT.rotation * lr; }
            set { lr = (object)parentT == null ? value : Inverse(parentT.rotation) * value; }
        }
        public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }
        internal Vector3 lossyScale
        {
            get {
                var s = ls;
                for (var t = parentT; (object)t != null; t = t.parentT) s = new Vector3(s.x * t.ls.x, s.y * t.ls.y, s.z * t.ls.z);
                return s;
            }
        }

        public Vector3 up { get { return rotation * new Vector3(0f, 1f, 0f); } set { rotation = FromTo(new Vector3(0f, 1f, 0f), value); } }
        public Vector3 right { get { return rotation * new Vector3(1f, 0f, 0f); } set { rotation = FromTo(new Vector3(1f, 0f, 0f), value); } }

        // The shortest rotation turning direction a into direction b.
        static Quaternion FromTo(Vector3 a, Vector3 b)
        {
            a = a.normalized; b = b.normalized;
            float d = a.x * b.x + a.y * b.y + a.z * b.z;
            if (b == Vector3.zero) return Quaternion.identity;
            Vector3 c = d < -0.999999f
                ? (Mathf.Abs(a.x) < 0.9f ? new Vector3(0f, a.z, -a.y) : new Vector3(-a.z, 0f, a.x)).normalized
                : new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
            float w = d < -0.999999f ? 0f : 1f + d;
            float n = Mathf.Sqrt(c.x * c.x + c.y * c.y + c.z * c.z + w * w);
            return new Quaternion(c.x / n, c.y / n, c.z / n, w / n);
        }

        public void Rotate(Vector3 eulers) { lr = lr * Quaternion.Euler(eulers); }

        internal Vector3 TransformPoint(Vector3 p)
        {
            for (var t = this; (object)t != null; t = t.parentT)
                p = t.lr * new Vector3(p.x * t.ls.x, p.y * t.ls.y, p.z * t.ls.z) + t.lp;
            return p;
        }
        internal Vector3 InverseTransformPoint(Vector3 p)
        {
            if ((object)parentT != null) p = parentT.InverseTransformPoint(p);
            p = Inverse(lr) * (p - lp);
            return new Vector3(Div(p.x, ls.x), Div(p.y, ls.y), Div(p.z, ls.z));
        }
        static Quaternion Inverse(Quaternion q)
        {
            float n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            return n == 0f ? q : new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n);
        }
        static float Div(float a, float b) { return b == 0f ? 0f : a / b; }

        public int childCount { get { return children.Count; } }
        public Transform GetChild(int index) { return children[index]; }
        public IEnumerator GetEnumerator() { return children.ToArray().GetEnumerator(); }

        // Finds a child by name, or by a path of names ("a/b"), among inactive children too.
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/')) {
                t = t.children.Find(c => c.name == part);
                if ((object)t == null) return null;
            }
            return t;
        }
        public Transform FindChild(string n) { return Find(n); }

        public void SetAsFirstSibling() { SetSiblingIndex(0); }
        public void SetAsLastSibling() { SetSiblingIndex(int.MaxValue); }
        internal void SetSiblingIndex(int index)
        {
            if ((object)parentT == null) return;
            var list = parentT.children;
            list.Remove(this);
            list.Insert(System.Math.Max(0, System.Math.Min(index, list.Count)), this);
        }
    }
}
