// Stands in for the Unity engine's UnityEngine.GameObject: a named object in the scene that holds
// components and a Transform. New GameObjects join the current scene (Find, FindObjectsOfType,
// LoadScene); prefab templates built by Resources do not.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> scene = new List<GameObject>();
        internal static int buildingTemplate;
        internal readonly List<Component> components = new List<Component>();
        internal bool isTemplate, keepOnLoad, dying;
        Transform tr;
        bool active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            tr = (Transform)Add(typeof(Transform));
            if (buildingTemplate > 0) isTemplate = true; else scene.Add(this);
            foreach (var t in components) AddComponent(t);
        }

        public Transform transform { get { return tr; } }
        public GameObject gameObject { get { return this; } }
        /// <summary>
        /// Any string is accepted as a tag here; Unity throws when a tag that is not defined in the
        /// project is set.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// Any int is kept here; Unity accepts only layers 0 to 31.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// A plain string comparison here, so an undefined tag just gives false; Unity reports an
        /// error for a tag that is not defined.
        /// </summary>
        public bool CompareTag(string tag) { return this.tag == tag; }

        public bool activeSelf { get { return active; } }
        public bool activeInHierarchy
        {
            get { var p = tr.parentT; return active && !destroyed && ((object)p == null ? !isTemplate : p.go.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool was = activeInHierarchy;
            active = value;
            if (was != activeInHierarchy) Propagate(!was);
        }

        // Runs Awake/OnEnable (becoming active) or OnDisable (becoming inactive) down the hierarchy.
        internal void Propagate(bool nowActive)
        {
            foreach (var c in components.ToArray()) {
                var mb = c as MonoBehaviour;
                if ((object)mb == null || mb.destroyed) continue;
                if (nowActive) { if (activeInHierarchy) mb.Activate(); }
                else { mb.Disable(); EngineLoop.StopCoroutines(mb, co => true); }
            }
            foreach (var child in tr.children.ToArray())
                if (child.go.active) child.go.Propagate(nowActive);
        }

        internal Component Add(Type type)
        {
            var prev = Component.adding;
            Component.adding = this;
            try {
                var c = (Component)Activator.CreateInstance(type, true);
                c.go = this;
                components.Add(c);
                return c;
            }
            finally { Component.adding = prev; }
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return tr;
            if (componentType == typeof(RectTransform)) {
                if (!(tr is RectTransform)) tr = tr.ReplaceWith((RectTransform)Add(typeof(RectTransform)));
                return tr;
            }
            // Only the first type of each RequireComponent is added here; Unity also adds the
            // second and third types it names.
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                if (req.m_Type0 != null && GetComponent(req.m_Type0) == null) AddComponent(req.m_Type0);
            var c = Add(componentType);
            if (c is MonoBehaviour mb && activeInHierarchy) mb.Activate();
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in components) if (c is T t) return t;
            return default(T);
        }
        public Component GetComponent(Type type)
        {
            foreach (var c in components) if (type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in components) if (c is T t) list.Add(t);
            return list.ToArray();
        }
        public Component[] GetComponents(Type type)
        {
            return components.FindAll(c => type.IsInstanceOfType(c)).ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default(T);
        }
        public Component GetComponentInChildren(Type t) { return GetComponentInChildren(t, false); }
        public Component GetComponentInChildren(Type t, bool includeInactive)
        {
            var list = new List<Component>();
            Collect(this, includeInactive, c => t.IsInstanceOfType(c), list, true);
            return list.Count > 0 ? list[0] : null;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<Component>();
            Collect(this, includeInactive, c => c is T, list, false);
            return list.ConvertAll(c => (T)(object)c).ToArray();
        }
        static bool Collect(GameObject g, bool includeInactive, Predicate<Component> match, List<Component> into, bool first)
        {
            // Each object is judged by its own active flag, from the searched object down: what
            // lies above it (a closed dialog, a prefab's template root) does not hide it.
            if (!includeInactive && !g.active) return false;
            foreach (var c in g.components)
                if (match(c)) { into.Add(c); if (first) return true; }
            foreach (var child in g.tr.children)
                if (Collect(child.go, includeInactive, match, into, first)) return true;
            return false;
        }
        public T GetComponentInParent<T>()
        {
            for (var t = tr; (object)t != null; t = t.parentT) {
                var c = t.go.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }

        public void SendMessage(string methodName) { SendMessage(methodName, null, SendMessageOptions.RequireReceiver); }
        public void SendMessage(string methodName, SendMessageOptions options) { SendMessage(methodName, null, options); }
        public void SendMessage(string methodName, object value) { SendMessage(methodName, value, SendMessageOptions.RequireReceiver); }
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            if (!Messages.Send(this, methodName, value) && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + methodName + " has no receiver!", this);
        }
        public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            bool any = false;
            foreach (var t in tr.GetComponentsInChildren<Transform>()) any |= Messages.Send(t.go, methodName, parameter);
            if (!any && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("BroadcastMessage " + methodName + " has no receiver!", this);
        }

        public static GameObject Find(string name)
        {
            var path = name.Trim('/').Split('/');
            foreach (var g in scene.ToArray()) {
                if (g.destroyed || !g.activeInHierarchy || g.name != path[0]) continue;
                if (name.StartsWith("/") && (object)g.tr.parentT != null) continue;
                if (path.Length == 1) return g;
                var t = g.tr.Find(string.Join("/", path, 1, path.Length - 1));
                if ((object)t != null && t.go.activeInHierarchy) return t.go;
            }
            return null;
        }
        public static GameObject FindWithTag(string tag) { var all = FindGameObjectsWithTag(tag); return all.Length > 0 ? all[0] : null; }
        /// <summary>
        /// An undefined tag simply matches nothing here, whereas Unity throws for a tag that is not
        /// defined.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            return scene.FindAll(g => !g.destroyed && g.activeInHierarchy && g.tag == tag).ToArray();
        }
    }
}
