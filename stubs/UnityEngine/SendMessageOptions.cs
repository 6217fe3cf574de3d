// Stands in for the Unity engine's UnityEngine.SendMessageOptions.
namespace UnityEngine
{
    public enum SendMessageOptions
    {
        RequireReceiver = 0,
        DontRequireReceiver = 1
    }
}
