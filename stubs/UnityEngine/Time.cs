// Stands in for the Unity engine's UnityEngine.Time. EngineLoop advances it by a fixed step each
// frame; realtimeSinceStartup counts that unscaled game time too, so runs repeat exactly.
namespace UnityEngine
{
    public class Time
    {
        internal static double now, unscaledNow;
        static float scale = 1f;

        public static float time { get { return (float)now; } }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float realtimeSinceStartup { get { return (float)unscaledNow; } }
        public static int frameCount { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get { return scale; } set { scale = value < 0f ? 0f : value; } }

        internal static void Advance(float step)
        {
            frameCount++;
            unscaledDeltaTime = step;
            deltaTime = step * scale;
            unscaledNow += step;
            now += deltaTime;
        }
    }
}
