// Stands in for the Unity engine's UnityEngine.UI.CanvasScaler: it holds its scale factor.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class CanvasScaler : UIBehaviour
    {
        public float scaleFactor { get; set; } = 1f;
    }
}
