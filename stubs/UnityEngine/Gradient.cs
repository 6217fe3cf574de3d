// Stands in for the Unity engine's UnityEngine.Gradient.
namespace UnityEngine
{
    public class Gradient
    {
    }
}
