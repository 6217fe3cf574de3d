// Stands in for TextMesh Pro's TMPro.TMP_Text: the base of the text components. It holds the text and
// how it is to be shown; nothing is laid out or drawn.
using UnityEngine;

namespace TMPro
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class TMP_Text : MonoBehaviour
    {
        public virtual string text { get; set; } = string.Empty;
        public Color color { get; set; } = Color.white;
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; } = FontStyles.Normal;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextOverflowModes OverflowMode { get; set; } = TextOverflowModes.Overflow;

        public RectTransform rectTransform
        {
            get { return GetComponent<RectTransform>(); }
        }
    }
}
