// Stands in for the Unity engine's UnityEngine.Screen: a 1920 x 1080 display with no window;
// SetResolution and fullScreen keep the values they are given.
namespace UnityEngine
{
    public static class Screen
    {
        private const int desktopWidth = 1920;
        private const int desktopHeight = 1080;

        public static int width { get; private set; } = desktopWidth;
        public static int height { get; private set; } = desktopHeight;
        public static bool fullScreen { get; set; } = true;

        public static float dpi
        {
            get { return 96f; }
        }

        // The modes the display offers, smallest first, as the engine lists them.
        public static Resolution[] resolutions
        {
            get {
                return new Resolution[] {
                    MakeResolution(1280, 720),
                    MakeResolution(1600, 900),
                    MakeResolution(desktopWidth, desktopHeight)
                };
            }
        }

        // In full screen the display runs at the game's size; in a window it keeps the desktop's.
        public static Resolution currentResolution
        {
            get { return fullScreen ? MakeResolution(width, height) : MakeResolution(desktopWidth, desktopHeight); }
        }

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreen = fullscreen;
        }

        private static Resolution MakeResolution(int width, int height)
        {
            Resolution resolution = new Resolution();
            resolution.width = width;
            resolution.height = height;
            return resolution;
        }
    }
}
