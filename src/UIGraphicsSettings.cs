/*
 * Fills the resolution, quality and UI scale dropdowns and the fullscreen switch, and applies each
 * change at once. CaptureCurrent stores the screen size, fullscreen flag and quality level as a
 * baseline. A resolution, quality or fullscreen change then starts PromptForConfirmation, a ten
 * second countdown that calls RevertChanges to restore the baseline unless the confirm button
 * makes the new state the baseline. InitResolution reads res_options, which BuildResOptions fills
 * from Init, so Init must run before Start for the dropdown to have entries. On the first load a
 * coroutine records the native resolution and applies the largest listed resolution once.
 */
using UnityEngine;
using UnityEngine.UI;

using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;

using TMPro;

public class UIGraphicsSettings : MonoBehaviour {
	public Dropdown resolutionDropdown;
	public Dropdown qualityDropdown;
	public Switch fullScreen;
	public Switch vsync;
	public Dropdown UIScale; 
	public GameObject confirmationBox;
	public TextMeshProUGUI text;

	bool isVSyncEnabled;
	/// <summary>
	/// Kept parallel to res_options, so a dropdown index i refers to both res_options[i] and
	/// resolutions[i].
	/// </summary>
	private List<Vector2> resolutions = new List<Vector2>();

	/// <summary>
	/// Same format as the res_options entries, for example 1920 x 1080, so IndexOf can find the
	/// baseline's entry.
	/// </summary>
	private string curViewportString {
		get { return (int)original_viewPort.x + " x " + (int)original_viewPort.y; }
	}

	/// <summary>
	/// Replaced when either dimension is larger, not by area: 1920x1080 followed by 1280x1440 ends
	/// as 1280x1440.
	/// </summary>
	private Vector2 maxFullscreenResolution;
	private Resolution NativeResolution;

	private Vector2 original_viewPort;
	private bool original_isFullScreen;
	private int original_quality;

	private bool IsAwaitingConfirmation = false;
	/// <summary>
	/// Set only while RevertChanges runs, so the change handlers its dropdown updates may fire do
	/// not open a new prompt.
	/// </summary>
	private bool isRevert;

	public void Init() {
		fullScreen.isOn = Screen.fullScreen;
		CaptureCurrent();
		BuildResOptions();

		if (GameLoader.LoadCount == 1) {
			Game.current.StartCoroutine(GetNativeResolutionAndSetDefaults());
		}
	}

	private void BuildResOptions() {
		foreach (var res in Screen.resolutions) {
			res_options.Add(res.width + " x " + res.height);
			resolutions.Add(new Vector2(res.width, res.height));
			if (res.width > maxFullscreenResolution.x || res.height > maxFullscreenResolution.y) {
				maxFullscreenResolution.x = res.width;
				maxFullscreenResolution.y = res.height;
			}
		}
		// The Custom entry is appended last, which SetResDropdownValue relies on when the baseline
		// has no listed match.
		if (res_options.IndexOf(curViewportString) == -1) {
			res_options.Add("Custom (" + original_viewPort.x + " x " + original_viewPort.y + ")");
			resolutions.Add(original_viewPort);
		}
	}

	/// <summary>
	/// Except on macOS, a fullscreen player leaves fullscreen for two frames before reading
	/// Screen.currentResolution, then reapplies the captured fullscreen resolution.
	/// </summary>
	IEnumerator GetNativeResolutionAndSetDefaults() {
		if (Application.platform == RuntimePlatform.OSXPlayer) {
			NativeResolution = Screen.currentResolution;
		} else {
			if (Screen.fullScreen) {
				Resolution r = Screen.currentResolution;
				Screen.fullScreen = false;
				yield return null;
				yield return null;
				NativeResolution = Screen.currentResolution;
				Screen.SetResolution(r.width, r.height, true);
				yield return null;
			} else {
				NativeResolution = Screen.currentResolution;
			}
		}
		Debug.Log("分辨率：" + NativeResolution + " CurrentScreen=" + Screen.width + " x " + Screen.height);
		// The PlayerPrefs flag is set after the default is applied, so later launches keep the
		// player's own choice.
		if (PlayerPrefs.GetInt("userDefinedResolution1", 0) == 0) {
			Debug.Log("Setting default resolution/fullscreen..");
			Screen.SetResolution((int)maxFullscreenResolution.x, (int)maxFullscreenResolution.y, true);
			if (Screen.fullScreen == false) {
				Screen.fullScreen = true;
			}
			PlayerPrefs.SetInt("userDefinedResolution1", 1);
		}
	}

	private void CaptureCurrent() {
		original_viewPort = new Vector2(Screen.width, Screen.height);
		original_isFullScreen = Screen.fullScreen;
		original_quality = QualitySettings.GetQualityLevel();
	}

	void OnEnable() {
		CaptureCurrent();
		Util.HideDropdownList(resolutionDropdown);
		Util.HideDropdownList(qualityDropdown);
		Util.HideDropdownList(UIScale);
	}

	void Start() {
		InitQuality();
		InitResolution();
		UIScale_Start();

		fullScreen.isOn = original_isFullScreen;
		fullScreen.onValueChanged.AddListener(OnFullScreenChanged);
		// Applied after the dropdowns are set up, so vsync, shadows, anisotropic filtering and
		// antialiasing end up as set here whatever quality level is active.
		QualitySettings.vSyncCount = 1;

		// force disable shadows
		QualitySettings.shadows = ShadowQuality.Disable;
		// force disable AA 
		QualitySettings.anisotropicFiltering = AnisotropicFiltering.Disable;
		QualitySettings.antiAliasing = 0;

		confirmationBox.SetActive(false);
	}
		
	public void OnPressCloseButton() {
		if (Game.current.ui.escapeOverride == null) {
			this.gameObject.SetActive(false);
		}
	}

	/// <summary>
	/// The no-op escapeOverride makes OnPressCloseButton ignore the close button while the prompt
	/// is open; each exit path clears it again.
	/// </summary>
	public IEnumerator PromptForConfirmation() {
		Game.current.ui.escapeOverride = () => { return; };

		UIKeybinding.GetExclusiveKeybindings(this.gameObject);
		confirmationBox.SetActive(true);
		Button[] btns = confirmationBox.GetComponentsInChildren<Button>();
		// Clearing listeners first keeps earlier prompts from stacking handlers; the first child
		// Button confirms and the second reverts.
		btns[0].onClick.RemoveAllListeners();
		btns[0].onClick.AddListener(() => { ConfirmChanges(); Game.current.ui.escapeOverride = null; });
		btns[1].onClick.RemoveAllListeners();
		btns[1].onClick.AddListener(() => { RevertChanges(); Game.current.ui.escapeOverride = null; });

		float timer = 10;
		while (timer > 0) {
			// Unscaled time keeps the countdown running when the time scale is zero; RoundToInt
			// shows 9.6 seconds as 10.
			timer -= Time.unscaledDeltaTime;
			text.text = "<b>Keep these settings?</b>" + "\n" + "Will Revert in " + Mathf.RoundToInt(timer) + " seconds...";
			yield return null;
		}
		Game.current.ui.escapeOverride = null;
		RevertChanges();
	}

	/// <summary>
	/// StopAllCoroutines at the end also ends the prompt when its own timeout called this method.
	/// </summary>
	void RevertChanges() {
		isRevert = true;
		UIKeybinding.YieldExclusiveKeybindings(this.gameObject);
		fullScreen.isOn = original_isFullScreen;
		Screen.SetResolution((int)original_viewPort.x, (int)original_viewPort.y, original_isFullScreen);

		SetResDropdownValue();
		resolutionDropdown.RefreshShownValue();
		QualitySettings.SetQualityLevel(original_quality);
		qualityDropdown.value = QualitySettings.GetQualityLevel();
		qualityDropdown.RefreshShownValue();

		confirmationBox.SetActive(false);
		StopAllCoroutines();
		isRevert = false;
	}

	void ConfirmChanges() {
		UIKeybinding.YieldExclusiveKeybindings(this.gameObject);
		// The newly applied settings become the baseline for the next revert.
		CaptureCurrent();
		confirmationBox.SetActive(false);
		StopAllCoroutines();
	}
		
	void OnResolutionChange(int index) {
		// Stopping coroutines first cancels any running countdown, so each change starts a fresh
		// ten seconds.
		StopAllCoroutines();
		Screen.SetResolution((int)resolutions[index].x, (int)resolutions[index].y, fullScreen.isOn);
		if (!isRevert) StartCoroutine(PromptForConfirmation());
	}

	void OnQualityChange(int newQualityLevel) {
		StopAllCoroutines();
		QualitySettings.SetQualityLevel(newQualityLevel);
		if (!isRevert) StartCoroutine(PromptForConfirmation());
	}
		
	void OnFullScreenChanged(bool enabled) {
		StopAllCoroutines();
		Screen.fullScreen = fullScreen.isOn;

		if (fullScreen.isOn) {
			// maxFullscreenResolution is copied from an entry in resolutions, so IndexOf finds its
			// dropdown index.
			Screen.SetResolution((int)maxFullscreenResolution.x, (int)maxFullscreenResolution.y, true);
			QualitySettings.vSyncCount = 1;
			resolutionDropdown.value = resolutions.IndexOf(maxFullscreenResolution);
			resolutionDropdown.RefreshShownValue();
		}

		if (!isRevert) StartCoroutine(PromptForConfirmation());
	}

	void OnVsyncChanged(bool enabled) {
		// The argument is ignored and vsync stays at one frame.
		QualitySettings.vSyncCount = 1;
	}
		
	void SetResDropdownValue() {
		int index = res_options.IndexOf(curViewportString);
		if (index == -1) {
			// Falls back to the last option, the Custom entry that BuildResOptions adds when the
			// viewport is not listed.
			index = resolutionDropdown.options.Count - 1;
		}
		resolutionDropdown.value = index;
	}

	void InitResolution() {
		resolutionDropdown.ClearOptions();
		resolutionDropdown.AddOptions(res_options);
		SetResDropdownValue();
		resolutionDropdown.RefreshShownValue();
		resolutionDropdown.onValueChanged.AddListener(delegate(int new_res_index) { OnResolutionChange(new_res_index); } );
	}
		
	void InitQuality() {
		quality_options = QualitySettings.names.ToList();
		qualityDropdown.ClearOptions();
		qualityDropdown.AddOptions(quality_options);
		qualityDropdown.value = QualitySettings.GetQualityLevel();
		qualityDropdown.RefreshShownValue();
		qualityDropdown.onValueChanged.AddListener(delegate(int new_quality_index) { OnQualityChange(new_quality_index); } );
	}

	List<string> res_options = new List<string>();
	List<string> quality_options;

	void UIScale_Start() {
		List<string> options = new List<string>(8);
		options.Add("25%");
		options.Add("50%");
		options.Add("75%");
		options.Add("100%");
		options.Add("125%");
		options.Add("150%");
		options.Add("175%");
		options.Add("200%");
		UIScale.ClearOptions();
		UIScale.AddOptions(options);
		UIScale.RefreshShownValue();

		UIScale.onValueChanged.RemoveAllListeners();

		// ui_scale stores a dropdown index; with no saved value, index 3 ("100%") is used.
		int select = PlayerPrefs.GetInt("ui_scale", -1);
		if (select == -1) {
			select = 3;
		}
		// The listener is added before value is assigned, so the assignment applies the scale
		// through Util.SetUIScale when the index differs from the current one.
		UIScale.onValueChanged.AddListener(delegate(int x) {
			Util.SetUIScale(x);
		});
		UIScale.value = select;
	}
}
