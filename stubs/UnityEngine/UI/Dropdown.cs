// Stands in for the Unity engine's UnityEngine.UI.Dropdown: it holds its options and selected index;
// a change of value shows the option's text in captionText and calls the onValueChanged listeners.
// The list is never shown, so Hide has nothing to close.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    /// <summary>
    /// Changing the value, the options or clearing them all redraw the caption through
    /// RefreshShownValue; unlike Unity, which clamps a stale index, an index past the end of a
    /// shorter options list gives an empty caption here.
    /// </summary>
    public class Dropdown : Selectable
    {
        public class OptionData
        {
            public OptionData()
            {
            }

            public OptionData(string text)
            {
                this.text = text;
            }

            public string text { get; set; }
            public Sprite image { get; set; }
        }

        public class DropdownEvent : UnityEvent<int>
        {
        }

        private List<OptionData> m_Options = new List<OptionData>();
        private int m_Value;
        private DropdownEvent m_OnValueChanged = new DropdownEvent();

        public Text captionText { get; set; }

        public List<OptionData> options
        {
            get { return m_Options; }
            set { m_Options = value; RefreshShownValue(); }
        }

        public DropdownEvent onValueChanged
        {
            get { return m_OnValueChanged; }
            set { m_OnValueChanged = value; }
        }

        public int value
        {
            get { return m_Value; }
            set {
                if (value == m_Value || m_Options.Count == 0) {
                    return;
                }
                m_Value = Mathf.Clamp(value, 0, m_Options.Count - 1);
                RefreshShownValue();
                m_OnValueChanged.Invoke(m_Value);
            }
        }

        public void RefreshShownValue()
        {
            if (captionText == null) {
                return;
            }
            if (m_Options.Count > 0 && m_Value >= 0 && m_Value < m_Options.Count) {
                captionText.text = m_Options[m_Value].text ?? "";
            } else {
                captionText.text = "";
            }
        }

        public void AddOptions(List<string> options)
        {
            foreach (string option in options) {
                m_Options.Add(new OptionData(option));
            }
            RefreshShownValue();
        }

        public void ClearOptions()
        {
            m_Options.Clear();
            m_Value = 0;
            RefreshShownValue();
        }

        public void Hide()
        {
        }
    }
}
