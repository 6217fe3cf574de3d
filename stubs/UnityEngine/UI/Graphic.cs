// Stands in for the Unity engine's UnityEngine.UI.Graphic and MaskableGraphic: they hold their colour;
// nothing is drawn. Like every UI element a graphic sits on a RectTransform, with a CanvasRenderer.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        private Color m_Color = Color.white;

        public virtual Color color
        {
            get { return m_Color; }
            set { m_Color = value; }
        }

        public RectTransform rectTransform
        {
            get { return transform as RectTransform; }
        }

        // The fade has no frames to run over here: the CanvasRenderer's alpha takes its end value.
        public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale)
        {
            CanvasRenderer canvasRenderer = GetComponent<CanvasRenderer>();
            if (canvasRenderer != null) {
                canvasRenderer.SetAlpha(alpha);
            }
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }
}
