// Stands in for the Unity engine's Object.Instantiate: clones a GameObject with its children and
// components, or an asset. Component fields are copied the way the engine serializes them: public
// and [SerializeField] fields of serializable types ([NonSerialized] and readonly ones are not);
// arrays and lists are copied, not shared, and a null one comes back empty, as the engine's
// serializer gives it; references to objects inside the cloned hierarchy point to their clones,
// references outside stay. The engine's own components copy all their state.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace UnityEngine
{
    internal static class Cloner
    {
        sealed class RefEq : IEqualityComparer<object>
        {
            public new bool Equals(object a, object b) { return ReferenceEquals(a, b); }
            public int GetHashCode(object o) { return RuntimeHelpers.GetHashCode(o); }
        }

        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static Object Instantiate(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(new RefEq());
            var src = original as GameObject ?? (original as Component)?.gameObject;
            if ((object)src == null) {
                var copy = (Object)New(original.GetType());
                map[original] = copy;
                CopyFields(original, copy, map);
                copy.name = original.name + "(Clone)";
                if (copy is ScriptableObject) { Messages.Call(copy, "Awake"); Messages.Call(copy, "OnEnable"); }
                return copy;
            }
            var pairs = new List<KeyValuePair<Component, Component>>();
            var clone = CloneTree(src, null, map, pairs);
            clone.name = src.name + "(Clone)";
            Transform ct = clone.transform, st = src.transform;
            ct.SetParent(parent, false);
            if (position.HasValue) { ct.position = position.Value; ct.rotation = rotation.Value; }
            else if ((object)parent == null || worldSpace) { ct.position = st.position; ct.rotation = st.rotation; }
            foreach (var p in pairs) CopyFields(p.Key, p.Value, map);
            clone.SetActive(src.activeSelf);
            return (Object)map[original];
        }

        static GameObject CloneTree(GameObject src, Transform parent, Dictionary<object, object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            var g = new GameObject(src.name);
            g.SetActive((object)parent != null && src.activeSelf);
            if (src.transform is RectTransform) g.AddComponent(typeof(RectTransform));
            Transform t = g.transform, st = src.transform;
            t.SetParent(parent, false);
            t.lp = st.lp; t.lr = st.lr; t.ls = st.ls;
            g.tag = src.tag;
            g.layer = src.layer;
            map[src] = g;
            map[st] = t;
            if (t is RectTransform) pairs.Add(new KeyValuePair<Component, Component>(st, t));
            foreach (var c in src.components) {
                if (c is Transform) continue;
                var d = g.Add(c.GetType());
                if (c is Behaviour b) ((Behaviour)d).enabled = b.enabled;
                map[c] = d;
                pairs.Add(new KeyValuePair<Component, Component>(c, d));
            }
            foreach (var child in st.children) CloneTree(child.go, t, map, pairs);
            return g;
        }

        static object New(Type t)
        {
            try { return Activator.CreateInstance(t, true); }
            catch (MissingMethodException) { return FormatterServices.GetUninitializedObject(t); }
        }

        // The engine's bookkeeping classes, whose fields are not copied.
        static bool IsBase(Type t)
        {
            return t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour)
                || t == typeof(Transform) || t == typeof(ScriptableObject);
        }

        // The engine's own types (and TextMesh Pro's) keep their state like native objects: all of it is copied.
        internal static bool IsNative(Type t)
        {
            var ns = t.Namespace ?? "";
            return ns.StartsWith("UnityEngine") || ns.StartsWith("TMPro");
        }

        static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            for (var t = src.GetType(); t != null && t != typeof(object) && !IsBase(t); t = t.BaseType) {
                bool native = IsNative(t);
                foreach (var f in t.GetFields(Fields)) {
                    if (!native && !IsSerialized(f)) continue;
                    var v = CopyValue(f.GetValue(src), map);
                    var ft = f.FieldType;
                    // Only null arrays and lists are replaced here. A null field of a serializable
                    // class stays null in the copy, while the engine's serializer fills such a
                    // field with a new instance.
                    if (v == null && !native && ft.IsArray) v = Array.CreateInstance(ft.GetElementType(), 0);
                    else if (v == null && !native && ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>)) v = Activator.CreateInstance(ft);
                    f.SetValue(dst, v);
                }
            }
        }

        internal static bool IsSerialized(FieldInfo f)
        {
            if (f.IsInitOnly || f.IsNotSerialized || f.IsLiteral) return false;
            if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), true)) return false;
            var t = f.FieldType;
            if (t.IsArray) return t.GetArrayRank() == 1 && IsSerializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializable(t.GetGenericArguments()[0]);
            return IsSerializable(t);
        }

        static bool IsSerializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsAbstract || t.IsInterface || t.IsGenericType || t.IsArray || typeof(Delegate).IsAssignableFrom(t)) return false;
            return t.Assembly == typeof(Object).Assembly && (t.IsSerializable || IsNative(t));
        }

        static object CopyValue(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            object mapped;
            if (v is Object) return map.TryGetValue(v, out mapped) ? mapped : v;
            var t = v.GetType();
            if (t.IsValueType || v is string || v is Delegate) return v;
            // Plain objects reached through several fields map to one copy, so shared references
            // stay shared in the clone. The engine's serializer stores such objects by value, so
            // each field gets its own copy.
            if (map.TryGetValue(v, out mapped)) return mapped;
            if (v is Array a) {
                var n = Array.CreateInstance(t.GetElementType(), a.Length);
                map[v] = n;
                for (int i = 0; i < a.Length; i++) n.SetValue(CopyValue(a.GetValue(i), map), i);
                return n;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) {
                var n = (IList)Activator.CreateInstance(t);
                map[v] = n;
                foreach (var item in (IList)v) n.Add(CopyValue(item, map));
                return n;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>)) {
                var n = (IDictionary)Activator.CreateInstance(t);
                map[v] = n;
                foreach (DictionaryEntry e in (IDictionary)v) n[CopyValue(e.Key, map)] = CopyValue(e.Value, map);
                return n;
            }
            if (t.Assembly != typeof(Object).Assembly) return v;
            var copy = New(t);
            map[v] = copy;
            CopyFields(v, copy, map);
            return copy;
        }
    }
}
