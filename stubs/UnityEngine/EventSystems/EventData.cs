// Stands in for the Unity engine's UnityEngine.EventSystems event data: AbstractEventData, BaseEventData
// and PointerEventData.
namespace UnityEngine.EventSystems
{
    public abstract class AbstractEventData
    {
    }

    public class BaseEventData : AbstractEventData
    {
        public BaseEventData(EventSystem eventSystem)
        {
        }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }

        // Pointer movement since the last event, in screen pixels.
        public Vector2 delta { get; set; }
    }
}
