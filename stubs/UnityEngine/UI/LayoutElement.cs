// Stands in for the Unity engine's UnityEngine.UI.LayoutElement: it holds the sizes it asks of its
// layout (-1 leaves one unset); no layout is computed.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class LayoutElement : UIBehaviour
    {
        public virtual bool ignoreLayout { get; set; }
        public virtual float minWidth { get; set; } = -1f;
        public virtual float minHeight { get; set; } = -1f;
        public virtual float preferredWidth { get; set; } = -1f;
        public virtual float flexibleWidth { get; set; } = -1f;
    }
}
