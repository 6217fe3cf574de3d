// Stands in for the Unity engine's UnityEngine.SceneManagement.SceneManager. Scenes are built in
// code: LoadScene asks for the scene, and at the start of the next frame EngineLoop destroys the
// objects not kept by DontDestroyOnLoad and calls sceneLoader (set by the host) with its name.
using System;

namespace UnityEngine.SceneManagement
{
    public class SceneManager
    {
        public static Action<string> sceneLoader;

        public static void LoadScene(string sceneName) { EngineLoop.pendingScene = sceneName; }
    }
}
