// Stands in for the Unity engine's UnityEngine.Application: the game runs as a player (not in the
// editor); its data folder is under the user's home.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public class Application
    {
        static string dataPath;

        public static bool isEditor { get { return false; } }
        public static bool isPlaying { get { return true; } }

        public static RuntimePlatform platform
        {
            get {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return RuntimePlatform.WindowsPlayer;
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return RuntimePlatform.OSXPlayer;
                return RuntimePlatform.LinuxPlayer;
            }
        }

        // Settable so that a run can keep its files elsewhere; created when first asked for.
        public static string persistentDataPath
        {
            get {
                if (dataPath == null)
                    dataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "unity3d", "Game");
                Directory.CreateDirectory(dataPath);
                return dataPath;
            }
            set { dataPath = value; }
        }

        // Sends OnApplicationQuit to the scripts and asks the host to stop (EngineLoop.quitRequested).
        public static void Quit()
        {
            if (EngineLoop.quitRequested) return;
            EngineLoop.quitRequested = true;
            foreach (var mb in EngineLoop.live.ToArray())
                if (!mb.destroyed) Messages.Call(mb, "OnApplicationQuit");
        }
    }
}
