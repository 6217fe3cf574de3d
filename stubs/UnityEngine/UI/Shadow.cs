// Stands in for the Unity engine's UnityEngine.UI.Shadow and Outline text effects; nothing is drawn.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Shadow : UIBehaviour
    {
    }

    public class Outline : Shadow
    {
    }
}
