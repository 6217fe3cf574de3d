/*
 * Bootstraps and restarts the game through a loader scene. Startup options sit in a static
 * NewGameSpecs that lasts across scene loads. Game.isQuitting stays set from RestartClean until
 * the loader is destroyed, so teardown handlers can skip their cleanup.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class GameLoader : MonoBehaviour
{
    public struct NewGameSpecs
    {
        public string filename;
        /// <summary>
        /// Defaults leave filename null, which means a new game rather than a load.
        /// </summary>
        public bool isLoadGame => filename != null;
        public Vector2 MapSize;
        public bool isSandbox;
        public bool isWeatherOn;
        public bool isEventsOn;
        public bool isTutorialOn;
        public bool isBlankSlate;
    }

    public static NewGameSpecs NextGameStartupData;
    public static int LoadCount = 0;

    public static void RestartClean(bool defaultSettings = false)
    {
        if (defaultSettings)
        {
            SetDefaultSettings();
        }
        Game.isQuitting = true;
        // Coroutines and worker jobs are stopped before the scene switch so none runs against the
        // discarded game.
        Game.current.StopAllCoroutines();
        ThreadedJob.AbortAll();
        SceneManager.LoadScene("Scenes/GameLoader");
    }

    void Awake()
    {
        // Defaults are set only on the first load, so settings chosen before a restart survive it.
        if (LoadCount == 0)
        {
            SetDefaultSettings();
        }
        LoadCount++;

        SceneManager.LoadScene("Scenes/Demo");
    }

    public static NewGameSpecs GetDefault()
    {
        SetDefaultSettings();
        return NextGameStartupData;
    }

    private static void SetDefaultSettings()
    {
        NextGameStartupData = new NewGameSpecs();
        NextGameStartupData.MapSize = Game.MAP_SIZE_MEDIUM;
        NextGameStartupData.isSandbox = false;
        NextGameStartupData.isWeatherOn = true;
        NextGameStartupData.isEventsOn = true;
        NextGameStartupData.isTutorialOn = false;
        NextGameStartupData.isBlankSlate = false;
    }

    void OnDestroy()
    {
        // Destroying the loader when Demo loads ends the teardown phase.
        Game.isQuitting = false;
    }
}
