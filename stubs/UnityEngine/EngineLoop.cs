// Stands in for the Unity engine's player loop. The host calls RunFrame once per frame:
//   1. a scene asked for by SceneManager.LoadScene is loaded (objects not kept by DontDestroyOnLoad
//      are destroyed, then SceneManager.sceneLoader builds the scene);
//   2. Time advances by frameStep (deltaTime = frameStep * Time.timeScale);
//   3. Start, once, for enabled scripts on active objects that have not started, in the script
//      execution order (executionOrder);
//   4. Update; 5. Invoke/InvokeRepeating due in game time; 6. coroutines; 7. LateUpdate;
//   8. Camera.onPostRender, then the coroutines waiting for WaitForEndOfFrame; 9. the destruction asked for by Object.Destroy.
// An exception thrown by a message, coroutine or invoked method is logged with Debug.LogException
// and the frame goes on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineLoop
    {
        /// <summary>
        /// Each frame advances game time by this fixed step in this stub, whereas Unity's deltaTime
        /// follows the real duration of each frame.
        /// </summary>
        public static float frameStep = 1f / 30f;
        // Set by Application.Quit: the host stops running frames.
        public static bool quitRequested;

        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Invocation> invokes = new List<Invocation>();
        static readonly List<KeyValuePair<Object, double>> toDestroy = new List<KeyValuePair<Object, double>>();
        internal static string pendingScene;
        internal static bool inEndOfFrame;
        // The project's script execution order: scripts of a type with a lower number start before
        // the others (0 by default); scripts of one number start in the order they woke.
        public static readonly Dictionary<Type, int> executionOrder = new Dictionary<Type, int>();

        internal class Invocation
        {
            internal readonly MonoBehaviour target;
            internal readonly string method;
            internal double at;
            internal readonly float repeat;
            internal Invocation(MonoBehaviour target, string method, float time, float repeat)
            {
                this.target = target; this.method = method; at = Time.now + time; this.repeat = repeat;
            }
        }

        public static void RunFrames(int n) { for (int i = 0; i < n; i++) RunFrame(); }

        public static void RunFrame()
        {
            if (pendingScene != null) LoadScene();
            Time.Advance(frameStep);
            foreach (var mb in live.OrderBy(Order).ToArray())
                if (!mb.started && Runs(mb)) { mb.started = true; Messages.Call(mb, "Start"); }
            // Update here, like LateUpdate below, runs in the order scripts joined live and
            // ignores executionOrder; Unity applies the script execution order to Update and
            // LateUpdate too.
            foreach (var mb in live.ToArray())
                if (mb.started && Runs(mb)) Messages.Call(mb, "Update");
            foreach (var inv in invokes.ToArray()) {
                if (Time.now + 1e-5 < inv.at || inv.target.destroyed || !inv.target.go.activeInHierarchy) continue;
                if (inv.repeat > 0f) inv.at += inv.repeat; else invokes.Remove(inv);
                var m = Messages.Find(inv.target.GetType(), inv.method, null);
                if (m == null) Debug.LogError("Trying to Invoke method: " + inv.target.GetType().Name + "." + inv.method + " couldn't be called.");
                else Messages.Invoke(inv.target, m, null);
            }
            RunCoroutines(false);
            foreach (var mb in live.ToArray())
                if (mb.started && Runs(mb)) Messages.Call(mb, "LateUpdate");
            Camera.PostRender();
            Input.EndFrame();
            inEndOfFrame = true;
            RunCoroutines(true);
            inEndOfFrame = false;
            // Destruction asked for by Object.Destroy happens here after Camera.onPostRender and
            // the end-of-frame coroutines; Unity carries it out after the Update loop and before
            // rendering.
            for (int pass = 0; pass < 100; pass++) {
                var due = toDestroy.FindAll(d => d.Value <= Time.now + 1e-5);
                if (due.Count == 0) break;
                toDestroy.RemoveAll(d => d.Value <= Time.now + 1e-5);
                foreach (var d in due) DestroyNow(d.Key);
            }
            live.RemoveAll(mb => mb.destroyed);
            coroutines.RemoveAll(c => c.done);
            invokes.RemoveAll(i => i.target.destroyed);
            GameObject.scene.RemoveAll(g => g.destroyed);
        }

        static int Order(MonoBehaviour mb) { int n; return executionOrder.TryGetValue(mb.GetType(), out n) ? n : 0; }

        static bool Runs(MonoBehaviour mb) { return !mb.destroyed && mb.enabled && mb.go.activeInHierarchy; }

        static void RunCoroutines(bool endOfFrame)
        {
            foreach (var c in coroutines.ToArray())
                if (!c.owner.destroyed && c.Ready(endOfFrame)) c.Step();
        }

        static void LoadScene()
        {
            string name = pendingScene;
            pendingScene = null;
            foreach (var g in GameObject.scene.ToArray())
                if (!g.destroyed && (object)g.transform.parentT == null && !g.keepOnLoad) DestroyNow(g);
            GameObject.scene.RemoveAll(g => g.destroyed);
            if (SceneManager.sceneLoader == null) { Debug.LogError("Scene '" + name + "' couldn't be loaded: no scene loader is set."); return; }
            try { SceneManager.sceneLoader(name); }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            if (routine == null) { Debug.LogError("Coroutine couldn't be started: the routine is null.", owner); return null; }
            if (!owner.go.activeInHierarchy) {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!", owner);
                return null;
            }
            var c = new Coroutine(owner, routine, methodName);
            coroutines.Add(c);
            c.Step();
            return c;
        }

        internal static void StopCoroutines(MonoBehaviour owner, Predicate<Coroutine> match)
        {
            foreach (var c in coroutines.ToArray())
                if (c.owner == owner && !c.done && match(c)) c.Stop();
        }

        internal static void ScheduleDestroy(Object obj, float t) { toDestroy.Add(new KeyValuePair<Object, double>(obj, Time.now + t)); }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); return; }
            var g = obj as GameObject;
            if ((object)g == null) {
                var c = obj as Component;
                if ((object)c == null) { obj.destroyed = true; return; }
                var mb = c as MonoBehaviour;
                if ((object)mb != null) {
                    mb.Disable();
                    if (mb.awoken) Messages.Call(mb, "OnDestroy");
                    StopCoroutines(mb, co => true);
                }
                c.destroyed = true;
                c.go.components.Remove(c);
                return;
            }
            if (g.dying) return;
            var all = new List<GameObject>();
            Collect(g, all);
            foreach (var o in all)
                foreach (var c in o.components.ToArray())
                    if (c is MonoBehaviour mb) mb.Disable();
            foreach (var o in all)
                foreach (var c in o.components.ToArray())
                    if (c is MonoBehaviour mb) {
                        if (mb.awoken) Messages.Call(mb, "OnDestroy");
                        StopCoroutines(mb, co => true);
                    }
            var p = g.transform.parentT;
            if ((object)p != null) p.children.Remove(g.transform);
            foreach (var o in all) {
                o.destroyed = true;
                foreach (var c in o.components) c.destroyed = true;
            }
        }

        static void Collect(GameObject g, List<GameObject> into)
        {
            g.dying = true;
            into.Add(g);
            foreach (var t in g.transform.children) Collect(t.gameObject, into);
        }
    }

    // Finds and calls the engine's messages by name on scripts (private ones too), per type.
    internal static class Messages
    {
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Dictionary<Type, Dictionary<string, MethodInfo>> noArgs = new Dictionary<Type, Dictionary<string, MethodInfo>>();

        // The method `name` of `type` or a base, taking no argument or one that accepts `value`.
        internal static MethodInfo Find(Type type, string name, object value)
        {
            MethodInfo none = null;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Object); t = t.BaseType)
                foreach (var m in t.GetMethods(Flags)) {
                    if (m.Name != name || m.IsGenericMethodDefinition) continue;
                    var ps = m.GetParameters();
                    if (ps.Length == 0) { if (value == null) return m; if (none == null) none = m; }
                    else if (ps.Length == 1 && value != null && ps[0].ParameterType.IsInstanceOfType(value)) return m;
                }
            return none;
        }

        internal static void Call(object target, string name)
        {
            Dictionary<string, MethodInfo> byName;
            var type = target.GetType();
            if (!noArgs.TryGetValue(type, out byName)) noArgs[type] = byName = new Dictionary<string, MethodInfo>();
            MethodInfo m;
            if (!byName.TryGetValue(name, out m)) byName[name] = m = Find(type, name, null);
            if (m != null) Invoke(target, m, null);
        }

        internal static void Invoke(object target, MethodInfo m, object[] args)
        {
            try {
                var result = m.Invoke(target, args);
                var mb = target as MonoBehaviour;
                if (result is IEnumerator routine && (object)mb != null) mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, target as Object); }
            catch (Exception e) { Debug.LogException(e, target as Object); }
        }

        // Calls methodName on every script of an active GameObject; tells whether one had it.
        internal static bool Send(GameObject g, string methodName, object value)
        {
            if (!g.activeInHierarchy) return false;
            bool found = false;
            foreach (var c in g.components.ToArray()) {
                if (!(c is MonoBehaviour) || c.destroyed) continue;
                var m = Find(c.GetType(), methodName, value);
                if (m == null) continue;
                found = true;
                Invoke(c, m, m.GetParameters().Length == 0 ? null : new[] { value });
            }
            return found;
        }
    }
}
