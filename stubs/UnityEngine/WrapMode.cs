// Stands in for the Unity engine's UnityEngine.HorizontalWrapMode and VerticalWrapMode.
namespace UnityEngine
{
    public enum HorizontalWrapMode
    {
        Wrap = 0,
        Overflow = 1
    }

    public enum VerticalWrapMode
    {
        Truncate = 0,
        Overflow = 1
    }
}
