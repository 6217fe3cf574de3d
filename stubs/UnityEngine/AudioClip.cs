// Stands in for the Unity engine's UnityEngine.AudioClip; sounds are not shipped and nothing is played.
namespace UnityEngine
{
    public class AudioClip : Object
    {
        internal AudioClip()
        {
        }
    }
}
