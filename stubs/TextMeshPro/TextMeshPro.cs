// Stands in for TextMesh Pro's TMPro.TextMeshPro: text shown in the world through the MeshRenderer of
// its GameObject (added with it). It holds its values; nothing is drawn.
using UnityEngine;

namespace TMPro
{
    [RequireComponent(typeof(MeshRenderer))]
    public class TextMeshPro : TMP_Text
    {
        private TextContainer m_textContainer;

        public TMP_Compatibility.AnchorPositions anchor { get; set; } = TMP_Compatibility.AnchorPositions.TopLeft;

        public Renderer renderer
        {
            get { return GetComponent<Renderer>(); }
        }

        public TextContainer textContainer
        {
            get {
                if (m_textContainer == null) {
                    m_textContainer = new TextContainer();
                }
                return m_textContainer;
            }
        }
    }
}
