using UnityEngine;

/// <summary>
/// Interface sounds. Sits on the Game object, and posts every event there through the sound
/// engine, so the statics work from any script once the game has started.
/// </summary>
public class SFX : MonoBehaviour
{
    /// <summary>
    /// The marquee loops from Start to Stop; repeated Starts during one drag post nothing more.
    /// </summary>
    static bool marqueePlaying;

    static GameObject emitter { get { return Game.current == null ? null : Game.current.gameObject; } }

    void Awake()
    {
        // Game.Awake stops every sound on a scene load, the marquee included.
        marqueePlaying = false;
    }

    /// <summary>
    /// Posts one of the GUISounds.GUISound events by name.
    /// </summary>
    public static void PostGUIEvent(string eventName)
    {
        if (emitter == null) return;
        AkSoundEngine.PostEvent(eventName, emitter);
    }

    public static void PlayErrorSound()
    {
        PostGUIEvent("GUI_Placement_Invalid");
    }

    /// <summary>
    /// volume is 0..1, sent as the 0..100 "SFX_Volume" parameter before the event.
    /// </summary>
    public static void Play(string eventName, float volume)
    {
        if (emitter == null) return;
        AkSoundEngine.SetRTPCValue("SFX_Volume", Mathf.Clamp01(volume) * 100f, emitter);
        AkSoundEngine.PostEvent(eventName, emitter);
    }

    public static void PlayMarquee_Start()
    {
        if (marqueePlaying) return;
        marqueePlaying = true;
        PostGUIEvent("GUI_Marquee_Start");
    }

    public static void PlayMarquee_Stop()
    {
        if (!marqueePlaying) return;
        marqueePlaying = false;
        PostGUIEvent("GUI_Marquee_Stop");
    }

    /// <summary>
    /// How fast the selection is being dragged; the marquee sound rises with it.
    /// </summary>
    public static void SetMarquee_Speed(float speed)
    {
        if (emitter == null) return;
        AkSoundEngine.SetRTPCValue("Marquee_Speed", speed, emitter);
    }
}
