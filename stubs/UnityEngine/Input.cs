// Stands in for the Unity engine's UnityEngine.Input. There is no keyboard or mouse: no key is ever
// down and no axis moves. The mouse stays where it was put, at the screen's origin until then, and a
// mouse button is down only for the frame after PressMouseButton, as a player's click would be.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        static readonly HashSet<int> pressed = new HashSet<int>();

        public static Vector3 mousePosition { get; set; }

        public static void PressMouseButton(int button)
        {
            pressed.Add(button);
        }

        // Called by the frame loop at the end of each frame.
        internal static void EndFrame()
        {
            pressed.Clear();
        }

        public static float GetAxis(string axisName)
        {
            return 0f;
        }

        public static bool GetKey(KeyCode key)
        {
            return false;
        }

        public static bool GetKeyDown(KeyCode key)
        {
            return false;
        }

        public static bool GetMouseButton(int button)
        {
            return false;
        }

        public static bool GetMouseButtonDown(int button)
        {
            return pressed.Contains(button);
        }

        public static bool GetMouseButtonUp(int button)
        {
            return false;
        }
    }
}
