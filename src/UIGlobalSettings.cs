/*
 * Binds the preferences panel's sliders, switches and dropdowns to camera, audio, autosave, zone
 * overlay and debug settings. Init runs one start routine per control. Most routines clear old
 * listeners, attach one that saves the new value to PlayerPrefs and pushes it into a camera
 * controller, the sound engine or Game. They then load the stored value, so the listener can apply
 * it. Autosave loads first and calls its handlers directly. OnEnable removes leftover dropdown
 * lists and, outside debug builds, hides the debug rows.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

public class UIGlobalSettings : MonoBehaviour {

    [Header("Controllers")]
    public CameraZoom zoomController;
    public CameraMove moveController;
    public UIModal_Zones zonesController;

    [Header("Setting Controls")]
    public Dropdown ZoomCentering;
    public Slider CameraZoomSpeed;
    public Slider CameraPanSpeed;
    public UnityEngine.UI.Switch EdgeScrolling;
    public UnityEngine.UI.Switch ZoneOverlays;
    public Slider GameVolume;
    public Slider CrowdVolume;
    public Switch Autosave;
    public Dropdown AutosaveInterval;

    [Header("Debug Controls")]
    public Switch InstantBuild;
    public Dropdown DebugView;


    /// <summary>
    /// The zoom slider's position as a fraction of its maximum; a value of 2 on a slider whose
    /// maxValue is 4 gives 0.5.
    /// </summary>
    public float zoomSpeed01
    {
        get { return CameraZoomSpeed.value / CameraZoomSpeed.maxValue; }
    }

    /// <summary>
    /// Needs Game.current to exist, because the instant-build and autosave routines read and change
    /// it.
    /// </summary>
    public void Init()
    {
        InstantBuild_Start();
        CameraZoomSpeed_Start();
        ZoomCentering_Start();
        CameraPanSpeed_Start();
        EdgeScrolling_Start();
        DebugView_Start();
        Autosave_Start();

        ZoneOverlays.onValueChanged.RemoveAllListeners();
        // The switch's own value is ignored; each change flips the zone display through
        // ToggleZoneDisplay.
        ZoneOverlays.onValueChanged.AddListener(b => zonesController.ToggleZoneDisplay());

        GameVolume.onValueChanged.RemoveAllListeners();
        GameVolume.onValueChanged.AddListener(b => OnVolumeChanged("Volume_Master", b));
        // The listener is attached before the stored value is assigned, so a stored level that
        // differs from the slider's value reaches the sound engine at once. The default is 100.
        GameVolume.value = PlayerPrefs.GetFloat("Audio_Volume_Master", 100f);

        CrowdVolume.onValueChanged.RemoveAllListeners();
        CrowdVolume.onValueChanged.AddListener(b => OnVolumeChanged("Crowd_Volume", b));
        CrowdVolume.value = PlayerPrefs.GetFloat("Audio_Crowd_Volume", 100f);
    }

    /// <summary>
    /// Sets the sound engine parameter with this name and saves it under "Audio_" plus the name.
    /// That is why Init reads "Audio_Volume_Master" and "Audio_Crowd_Volume".
    /// </summary>
    void OnVolumeChanged(string rtpc_name, float newValue)
    {
        AkSoundEngine.SetRTPCValue(rtpc_name, newValue);
        PlayerPrefs.SetFloat("Audio_" + rtpc_name, newValue);
    }

    void Autosave_Start()
    {
        Autosave.isOn = PlayerPrefs.GetInt("autosaveEnabled", 0) == 1;
        // A stored interval in minutes, 15 when none is saved.
        int savedAutosaveInterval = PlayerPrefs.GetInt("autosaveInterval", 15);

        List<string> autosaveIntervalVals = new List<string>();
        autosaveIntervalVals.Add("Every 10 minutes");
        autosaveIntervalVals.Add("Every 15 minutes");
        autosaveIntervalVals.Add("Every 30 minutes");
        autosaveIntervalVals.Add("Every hour");
        AutosaveInterval.AddOptions(autosaveIntervalVals);
        // Turns stored minutes into a dropdown index; any value other than 10, 30 or 60, including
        // the default 15, selects index 1.
        if (savedAutosaveInterval == 10)
        {
            AutosaveInterval.value = 0;
        }
        else if (savedAutosaveInterval == 30)
        {
            AutosaveInterval.value = 2;
        }
        else if (savedAutosaveInterval == 60)
        {
            AutosaveInterval.value = 3;
        }
        else
        {
            AutosaveInterval.value = 1;
        }
        AutosaveInterval.RefreshShownValue();

        // Listeners are added only after the initial values are set. The two direct calls below
        // then bring Game in line with the loaded settings, enabling first and adjusting the
        // interval second.
        AutosaveInterval.onValueChanged.AddListener(OnAutosaveIntervalChanged);


        Autosave.onValueChanged.AddListener(OnAutosaveEnabled);

        OnAutosaveEnabled(Autosave.isOn);
        OnAutosaveIntervalChanged(AutosaveInterval.value);
    }

    /// <summary>
    /// Saves the flag and sets it on Game. Enabling restarts the autosave timer, and the interval
    /// dropdown can be changed only while autosave is on.
    /// </summary>
    void OnAutosaveEnabled(bool enabled)
    {
        PlayerPrefs.SetInt("autosaveEnabled", enabled ? 1: 0);
        Game.Autosave_Enabled = enabled;

        if (enabled)
        {
            Game.current.ResetAutosaveTimer();
            AutosaveInterval.interactable = true;
        }
        else
        {
            AutosaveInterval.interactable = false;
        }
    }

    /// <summary>
    /// Index 0 gives 10 minutes, 1 gives 15, 2 gives 30, and any other index gives 60.
    /// </summary>
    void OnAutosaveIntervalChanged(int index)
    {
        int prevInterval = Game.Autosave_Interval;
        if (index == 0)
        {
            Game.Autosave_Interval = 10;
        }
        else if (index == 1)
        {
            Game.Autosave_Interval = 15;
        }
        else if (index == 2)
        {
            Game.Autosave_Interval = 30;
        }
        else
        {
            Game.Autosave_Interval = 60;
        }
        PlayerPrefs.SetInt("autosaveInterval", Game.Autosave_Interval);
        // Moves the pending autosave by the change instead of restarting the timer; going from 15
        // to 30 minutes pushes nextAutosaveAt later by 15 times autosave_minutes_to_seconds.
        Game.current.nextAutosaveAt += (Game.Autosave_Interval - prevInterval) * Game.autosave_minutes_to_seconds;
    }

    void DebugView_Start()
    {
        DebugView.onValueChanged.RemoveAllListeners();
        // The options are rebuilt from TilePropertyDisplay's property list, so the selected index
        // is passed straight to ShowDebug.
        DebugView.options.Clear();
        DebugView.AddOptions(new List<string>(TilePropertyDisplay.instance.properties));
        DebugView.RefreshShownValue();

        DebugView.onValueChanged.AddListener(which => {
            TilePropertyDisplay.instance.ShowDebug(which);
        });
    }

    void EdgeScrolling_Start()
    {
        EdgeScrolling.onValueChanged.RemoveAllListeners();
        EdgeScrolling.onValueChanged.AddListener(v => {
            PlayerPrefs.SetInt("edgeScrolling", v ? 1 : 0);
            // When on, a 0.01 hover padding is passed to the camera mover; when off, the padding
            // is 0. Edge scrolling is on unless a 0 has been saved.
            moveController.hoverActivePadding = v ? 0.01f : 0f;
        });
        EdgeScrolling.isOn = PlayerPrefs.GetInt("edgeScrolling", 1) == 1;
    }

    void CameraPanSpeed_Start()
    {
        CameraPanSpeed.onValueChanged.RemoveAllListeners();
        CameraPanSpeed.onValueChanged.AddListener(v => {
            PlayerPrefs.SetFloat("CameraPanSpeed", v);
            moveController.cameraPanSpeed = v;
        });
        CameraPanSpeed.value = PlayerPrefs.GetFloat("CameraPanSpeed", 0.3f);
    }

    void ZoomCentering_Start()
    {
        List<string> opts = new List<string>(2);
        opts.Add("Camera Center");
        opts.Add("Mouse Position");
        ZoomCentering.AddOptions(opts);
        ZoomCentering.RefreshShownValue();

        ZoomCentering.onValueChanged.RemoveAllListeners();
        ZoomCentering.onValueChanged.AddListener(v => {
            // The index itself is saved, and ZoomCenterOnCamera is true only for index 1, which is
            // also the default.
            PlayerPrefs.SetInt("ZoomCenterOnCamera", v);
            zoomController.ZoomCenterOnCamera = (v == 1);
        });
        ZoomCentering.value = PlayerPrefs.GetInt("ZoomCenterOnCamera", 1);
    }

    /// <summary>
    /// Destroys a child named "Dropdown List" under the given dropdown, if one exists.
    /// </summary>
    void DeleteListGO(GameObject dropdown_go)
    {
        Transform t = dropdown_go.transform.FindChild("Dropdown List");
        if (t != null) {
            Destroy(t.gameObject);
        }
    }

    void OnEnable()
    {
         DeleteListGO(ZoomCentering.gameObject);
        ZoomCentering.Hide();
        DeleteListGO(DebugView.gameObject);
        DebugView.Hide();

        // In non-debug builds the debug rows are looked up by hierarchy path and deactivated; a
        // path that finds nothing is skipped.
        if (!Debug.isDebugBuild)
        {
            GameObject go = GameObject.Find("Preferences/MenuItems/Options/Debug InstantBuild");
            if (go != null)
            {
                go.SetActive(false);
            }
            go = GameObject.Find("Preferences/MenuItems/Options/Debug View");
            if (go != null)
            {
                go.SetActive(false);
            }
        }
    }


    void CameraZoomSpeed_Start()
    {
        this.CameraZoomSpeed.onValueChanged.RemoveAllListeners();

        this.CameraZoomSpeed.onValueChanged.AddListener(v => {
            PlayerPrefs.SetFloat("CameraZoomSpeed", v);
            this.zoomController.zoomSpeed = v;
        });
        this.CameraZoomSpeed.value = PlayerPrefs.GetFloat("CameraZoomSpeed", 2);
    }

    void InstantBuild_Start()
    {
        this.InstantBuild.onValueChanged.RemoveAllListeners();
        // The switch is set from Game before the listener is attached, so this assignment does not
        // write back. The listener reads isOn rather than its argument.
        this.InstantBuild.isOn = Game.current.bInstantBuild;

        this.InstantBuild.onValueChanged.AddListener(b => {
            Game.current.bInstantBuild = this.InstantBuild.isOn;
            Debug.Log("现在即刻建造：" + Game.current.bInstantBuild);
        });
    }
}
