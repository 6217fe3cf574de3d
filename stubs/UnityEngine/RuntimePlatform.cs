// Stands in for the Unity engine's UnityEngine.RuntimePlatform, with the engine's values.
namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        LinuxPlayer = 13
    }
}
