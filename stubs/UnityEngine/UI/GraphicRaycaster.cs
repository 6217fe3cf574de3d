// Stands in for the Unity engine's UnityEngine.UI.GraphicRaycaster; with no pointer it finds nothing.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class GraphicRaycaster : UIBehaviour
    {
    }
}
