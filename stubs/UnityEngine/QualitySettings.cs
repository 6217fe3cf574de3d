// Stands in for the Unity engine's UnityEngine.QualitySettings, AnisotropicFiltering and ShadowQuality:
// the settings keep the values they are given and change no rendering.
namespace UnityEngine
{
    public enum AnisotropicFiltering
    {
        Disable = 0,
        Enable = 1,
        ForceEnable = 2
    }

    public enum ShadowQuality
    {
        Disable = 0,
        HardOnly = 1,
        All = 2
    }

    public static class QualitySettings
    {
        private static readonly string[] m_Names = { "Fastest", "Fast", "Simple", "Good", "Beautiful", "Fantastic" };
        private static int m_Level = m_Names.Length - 1;

        public static string[] names
        {
            get { return (string[])m_Names.Clone(); }
        }

        public static int vSyncCount { get; set; } = 1;
        public static int antiAliasing { get; set; }
        public static AnisotropicFiltering anisotropicFiltering { get; set; } = AnisotropicFiltering.Enable;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;

        public static int GetQualityLevel()
        {
            return m_Level;
        }

        /// <summary>
        /// Unlike Unity, where each level brings its own vSync, anti-aliasing, filtering and shadow
        /// values, changing the level here leaves those settings unchanged.
        /// </summary>
        public static void SetQualityLevel(int index)
        {
            m_Level = Mathf.Clamp(index, 0, m_Names.Length - 1);
        }
    }
}
