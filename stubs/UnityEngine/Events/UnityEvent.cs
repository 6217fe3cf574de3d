// Stands in for the Unity engine's UnityEngine.Events.UnityEventBase, UnityEvent and UnityEvent<T0>:
// listeners added in code are kept in order and called by Invoke.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine.Events
{
    public abstract class UnityEventBase
    {
        // Listeners added in code are not part of the event's saved state: they are kept outside the
        // event, so a copy made by Object.Instantiate starts without them, as in the engine.
        private static readonly ConditionalWeakTable<UnityEventBase, List<System.Delegate>> runtimeListeners =
            new ConditionalWeakTable<UnityEventBase, List<System.Delegate>>();

        internal List<System.Delegate> listeners
        {
            get { return runtimeListeners.GetOrCreateValue(this); }
        }

        public void RemoveAllListeners()
        {
            listeners.Clear();
        }

        // Invoke works on a copy, so a listener may add or remove listeners while the event runs.
        internal System.Delegate[] Snapshot()
        {
            return listeners.ToArray();
        }
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call)
        {
            listeners.Add(call);
        }

        public void RemoveListener(UnityAction call)
        {
            listeners.Remove(call);
        }

        public void Invoke()
        {
            foreach (System.Delegate call in Snapshot()) {
                ((UnityAction)call)();
            }
        }
    }

    public abstract class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call)
        {
            listeners.Add(call);
        }

        public void RemoveListener(UnityAction<T0> call)
        {
            listeners.Remove(call);
        }

        public void Invoke(T0 arg0)
        {
            foreach (System.Delegate call in Snapshot()) {
                ((UnityAction<T0>)call)(arg0);
            }
        }
    }
}
