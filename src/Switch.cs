using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// On/off switch of the settings menus. A click flips it; a change of isOn, by click or by
    /// code, calls the onValueChanged listeners and moves the knob to its side.
    /// </summary>
    public class Switch : Selectable, IPointerClickHandler
    {
        public class SwitchEvent : UnityEvent<bool>
        {
        }

        public SwitchEvent onValueChanged = new SwitchEvent();

        /// <summary>
        /// Optional knob, moved between offPosition and onPosition.
        /// </summary>
        public RectTransform knob;
        public Vector2 offPosition, onPosition;

        [SerializeField]
        private bool m_IsOn;

        public bool isOn
        {
            get { return m_IsOn; }
            set {
                if (m_IsOn == value)
                    return;
                m_IsOn = value;
                ShowState();
                onValueChanged.Invoke(m_IsOn);
            }
        }

        void Start()
        {
            ShowState();
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (isActiveAndEnabled && interactable)
                isOn = !isOn;
        }

        void ShowState()
        {
            if (knob != null)
                knob.anchoredPosition = m_IsOn ? onPosition : offPosition;
        }
    }
}
