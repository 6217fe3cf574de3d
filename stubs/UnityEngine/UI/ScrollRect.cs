// Stands in for the Unity engine's UnityEngine.UI.ScrollRect: it holds its settings; with no pointer
// nothing scrolls.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class ScrollRect : UIBehaviour
    {
        public class ScrollRectEvent : UnityEvent<Vector2>
        {
        }

        private ScrollRectEvent m_OnValueChanged = new ScrollRectEvent();

        public float scrollSensitivity { get; set; } = 1f;

        public ScrollRectEvent onValueChanged
        {
            get { return m_OnValueChanged; }
            set { m_OnValueChanged = value; }
        }
    }
}
