// Stands in for the Unity engine's UnityEngine.EventSystems.EventSystem. With no pointer device the
// pointer is never over a UI object.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> m_EventSystems = new List<EventSystem>();

        // The first enabled EventSystem, as in the engine.
        public static EventSystem current
        {
            get { return m_EventSystems.Count > 0 ? m_EventSystems[0] : null; }
            set {
                int index = m_EventSystems.IndexOf(value);
                if (index >= 0) {
                    m_EventSystems.RemoveAt(index);
                    m_EventSystems.Insert(0, value);
                }
            }
        }

        public bool IsPointerOverGameObject()
        {
            return false;
        }

        private void OnEnable()
        {
            if (!m_EventSystems.Contains(this)) {
                m_EventSystems.Add(this);
            }
        }

        private void OnDisable()
        {
            m_EventSystems.Remove(this);
        }
    }
}
