/*
 * Drives ambient audio from game state each frame. Update sends passenger and tarmac-aircraft
 * counts to audio parameters only when those counts change, starts or stops the jets loop as
 * aircraft appear or all leave, and moves this emitter to follow the main camera. Start posts the
 * ambience event once on the game's object, and Restart can post it again statically.
 * FadeVolumeBack is a coroutine that ramps master volume up from silence.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class AudioAmbience : MonoBehaviour
{
    Game _game;
    int last_hour;
    int last_pax_count;
    int last_aircraft_count;
    bool jets_on_tarmac_playing = false;

    /// <summary>
    /// Lerps master volume from 0 to the settings slider value over 5 seconds; at x = 2.5 the
    /// volume is half the slider value. Using unscaled time keeps the ramp running while the game
    /// is paused.
    /// </summary>
    IEnumerator FadeVolumeBack()
    {
        var x = 0f;
        var destination_volume = (Game.current.ui.transform.parent.gameObject.GetComponentInChildren<UIGlobalSettings>(true)).GameVolume.value;
        while (x < 5f)
        {
            AkSoundEngine.SetRTPCValue("Volume_Master", Mathf.Lerp(0f, destination_volume, x / 5f));
            x += Time.unscaledDeltaTime;
            yield return null;
        }
    }

    void Start()
    {
        _game = Game.current;
        AkSoundEngine.PostEvent("AMB_Ext_GameTime", Game.current.gameObject);
    }

    public static void Restart()
    {
        AkSoundEngine.PostEvent("AMB_Ext_GameTime", Game.current.gameObject);
    }

    void Update()
    {
        if (_game.passengers.Count != last_pax_count)
        {
            AkSoundEngine.SetRTPCValue("Passenger_Amount", _game.agents.Count);
            last_pax_count = _game.passengers.Count;
        }
        if (_game.aircraft_on_tarmac.Count != last_aircraft_count)
        {
            // The flag keeps play and stop events paired: a count going from 3 to 5 posts nothing
            // new, while a count going from 1 to 0 posts one stop.
            if (_game.aircraft_on_tarmac.Count > 0 && !jets_on_tarmac_playing)
            {
                AkSoundEngine.PostEvent("AMB_JetsPresent_Play", gameObject);
                jets_on_tarmac_playing = true;
            }
            else if(_game.aircraft_on_tarmac.Count == 0 && jets_on_tarmac_playing)
            {
                jets_on_tarmac_playing = false;
                AkSoundEngine.PostEvent("AMB_JetsPresent_Stop", gameObject);
            }
            AkSoundEngine.SetRTPCValue("JetsPresent", _game.aircraft_on_tarmac.Count);
            last_aircraft_count = _game.aircraft_on_tarmac.Count;
        }
        
        // Orthographic size is clamped to the 0–100 range before it is sent as altitude.
        AkSoundEngine.SetRTPCValue("Camera_Altitude", Mathf.Clamp(Camera.main.orthographicSize,0f,100f));
        // The emitter's z is 0 when the camera's cell is indoors and -50 otherwise.
        if (Game.current.Map().IsProperty(Cell.Property.Indoors, Game.current.WorldToGameCoords(Camera.main.gameObject.transform.position))) {
            gameObject.transform.position = new Vector3(Camera.main.transform.position.x, Camera.main.transform.position.y, 0f);
        } else {
            gameObject.transform.position = new Vector3(Camera.main.transform.position.x, Camera.main.transform.position.y, -50f);
        }
    }
}
