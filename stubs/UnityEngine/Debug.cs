// Stands in for the Unity engine's UnityEngine.Debug: messages go to the console. errorCount and
// exceptionCount count what was logged, so a caller can check that a run logged no error.
using System;

namespace UnityEngine
{
    public class Debug
    {
        public static int errorCount;
        public static int exceptionCount;

        /// <summary>
        /// Always false in this stub; Unity gives true in the editor and in development builds.
        /// </summary>
        public static bool isDebugBuild { get { return false; } }

        public static void Log(object message) { Console.WriteLine(message); }
        public static void Log(object message, Object context) { Log(message); }
        public static void LogFormat(string format, params object[] args) { Log(string.Format(format, args)); }
        public static void LogWarning(object message) { Console.WriteLine("Warning: " + message); }
        public static void LogError(object message) { errorCount++; Console.Error.WriteLine("Error: " + message); }
        public static void LogError(object message, Object context) { LogError(message); }
        public static void LogException(Exception exception) { LogException(exception, null); }
        public static void LogException(Exception exception, Object context)
        {
            exceptionCount++;
            errorCount++;
            Console.Error.WriteLine("Exception: " + exception);
        }
        public static void Assert(bool condition) { if (!condition) LogError("Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) LogError("Assertion failed: " + message); }

        /// <summary>
        /// Draws nothing here; Unity shows the line in the Scene view.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
    }
}
