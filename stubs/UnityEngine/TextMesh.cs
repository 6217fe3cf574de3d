// Stands in for the Unity engine's UnityEngine.TextMesh and TextAnchor: the text and its settings are
// held; nothing is drawn.
namespace UnityEngine
{
    public enum TextAnchor
    {
        UpperLeft = 0,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5
    }

    public class TextMesh : Component
    {
        private string m_Text = "";

        public string text
        {
            get { return m_Text; }
            set { m_Text = value ?? ""; }
        }

        public TextAnchor anchor { get; set; } = TextAnchor.UpperLeft;
        public Color color { get; set; } = Color.white;
        public int fontSize { get; set; }
    }
}
