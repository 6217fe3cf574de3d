// Stands in for the Wwise sound engine's AkSoundEngine. There is no sound device here: events, switches
// and stops are accepted and play nothing. RTPC values are kept, per game object and global (no game
// object), and GetRTPCValue reads them back.
using System.Collections.Generic;
using UnityEngine;

public static class AkSoundEngine
{
    private static readonly Dictionary<string, float> globalRTPCs = new Dictionary<string, float>();
    private static readonly Dictionary<GameObject, Dictionary<string, float>> objectRTPCs = new Dictionary<GameObject, Dictionary<string, float>>();
    private static uint lastPlayingID;

    /// <summary>
    /// Returns the playing ID the event would have.
    /// </summary>
    public static uint PostEvent(string eventName, GameObject gameObject)
    {
        return ++lastPlayingID;
    }

    public static void SetRTPCValue(string name, float value, GameObject gameObject = null)
    {
        if (gameObject == null)
        {
            globalRTPCs[name] = value;
            return;
        }
        Dictionary<string, float> values;
        if (!objectRTPCs.TryGetValue(gameObject, out values))
        {
            objectRTPCs[gameObject] = values = new Dictionary<string, float>();
        }
        values[name] = value;
    }

    /// <summary>
    /// The value last set for name on gameObject, else its global value, else 0.
    /// </summary>
    public static float GetRTPCValue(string name, GameObject gameObject = null)
    {
        Dictionary<string, float> values;
        float value;
        if (gameObject != null && objectRTPCs.TryGetValue(gameObject, out values) && values.TryGetValue(name, out value))
        {
            return value;
        }
        return globalRTPCs.TryGetValue(name, out value) ? value : 0f;
    }

    public static void SetSwitch(string switchGroup, string switchState, GameObject gameObject)
    {
    }

    public static void StopAll(GameObject gameObject = null)
    {
    }
}
