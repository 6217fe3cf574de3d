// Stands in for the Unity engine's UnityEngine.Cursor and CursorMode. There is no mouse pointer, so
// setting the cursor's image shows nothing.
namespace UnityEngine
{
    public enum CursorMode
    {
        Auto = 0,
        ForceSoftware = 1
    }

    public static class Cursor
    {
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode)
        {
        }
    }
}
