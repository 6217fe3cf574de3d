// Stands in for the Unity engine's UnityEngine.Font and FontStyle; no glyphs are loaded.
namespace UnityEngine
{
    public class Font : Object
    {
        internal Font()
        {
        }
    }

    public enum FontStyle
    {
        Normal = 0,
        Bold = 1,
        Italic = 2
    }
}
