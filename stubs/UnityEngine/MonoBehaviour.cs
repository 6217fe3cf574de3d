// Stands in for the Unity engine's UnityEngine.MonoBehaviour: a script component. The engine's
// messages (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy, ...) are called by
// name, even when private, by EngineLoop.
using System.Collections;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, enableCalled;

        internal void Activate()
        {
            if (destroyed) return;
            if (!awoken) {
                awoken = true;
                EngineLoop.live.Add(this);
                Messages.Call(this, "Awake");
            }
            if (enabled && !destroyed && go.activeInHierarchy) Enable();
        }

        internal void Enable()
        {
            if (enableCalled) return;
            enableCalled = true;
            Messages.Call(this, "OnEnable");
        }

        internal void Disable()
        {
            if (!enableCalled) return;
            enableCalled = false;
            Messages.Call(this, "OnDisable");
        }

        /// <summary>
        /// Nothing checks for an inactive object here; Unity logs an error and starts no coroutine
        /// when the game object is inactive.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine) { return EngineLoop.StartCoroutine(this, routine, null); }
        public Coroutine StartCoroutine(string methodName) { return StartCoroutine(methodName, null); }
        public Coroutine StartCoroutine(string methodName, object value)
        {
            var m = Messages.Find(GetType(), methodName, value);
            var routine = m == null ? null : m.Invoke(this, m.GetParameters().Length == 0 ? null : new[] { value }) as IEnumerator;
            if (routine == null) {
                Debug.LogError("Coroutine '" + methodName + "' couldn't be started!", this);
                return null;
            }
            return EngineLoop.StartCoroutine(this, routine, methodName);
        }

        public void StopCoroutine(Coroutine routine) { if (routine != null && routine.owner == this) routine.Stop(); }
        public void StopCoroutine(IEnumerator routine) { EngineLoop.StopCoroutines(this, c => c.routine == routine); }
        public void StopCoroutine(string methodName) { EngineLoop.StopCoroutines(this, c => c.methodName == methodName); }
        public void StopAllCoroutines() { EngineLoop.StopCoroutines(this, c => true); }

        public void Invoke(string methodName, float time) { EngineLoop.invokes.Add(new EngineLoop.Invocation(this, methodName, time, -1f)); }
        public void InvokeRepeating(string methodName, float time, float repeatRate) { EngineLoop.invokes.Add(new EngineLoop.Invocation(this, methodName, time, repeatRate)); }
        public void CancelInvoke() { EngineLoop.invokes.RemoveAll(i => i.target == this); }
        public void CancelInvoke(string methodName) { EngineLoop.invokes.RemoveAll(i => i.target == this && i.method == methodName); }
        public bool IsInvoking(string methodName) { return EngineLoop.invokes.Exists(i => i.target == this && i.method == methodName); }

        public static void print(object message) { Debug.Log(message); }
    }
}
