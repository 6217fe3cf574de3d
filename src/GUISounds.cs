/*
 * Posts sound events from a UI element on hover, pointer down, enable, disable and toggle. Each
 * slot left at None stays silent. The chosen enum value's name is passed as the event name to
 * SFX.PostGUIEvent.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class GUISounds : MonoBehaviour, IPointerEnterHandler, IPointerDownHandler
{
    public GUISound OnEnabled;
	public GUISound OnHovered;
    public GUISound OnClicked;
    public GUISound OnDisabled;
	public GUISound ToggleOn;
	public GUISound ToggleOff;

	/// <summary>
	/// Member names are sent as strings, so renaming a member changes the event that gets posted.
	/// </summary>
	public enum GUISound
    {
        None,
		GUI_Placement_Invalid,
		GUI_Button_Rollover_1,
		GUI_Button_Click_1,
		GUI_Button_Rollover_2,
		GUI_Button_Click_2,
		GUI_Marquee_Start,
		GUI_Marquee_Stop,
		GUI_Reveal_Open,
		GUI_Reveal_Close,
		GUI_Button_Rollover_3,
		GUI_Reveal2_Open,
		GUI_Reveal2_Close,
		GUI_Reveal3_Open,
		GUI_Reveal3_Close,
		GUI_AirportOpen_Tick,
		GUI_AirportOpen_Untick
	}

	/// <summary>
	/// Called from outside with the toggle's new state, and picks the on or off sound from it.
	/// </summary>
	public void PlayToggleSound(bool toggle_on)
	{
		if ((toggle_on) && (ToggleOn != GUISound.None))
			SFX.PostGUIEvent(ToggleOn.ToString());
		else if ((!toggle_on) && (ToggleOff != GUISound.None))
			SFX.PostGUIEvent(ToggleOff.ToString());
	}

    public void OnPointerDown(PointerEventData eventData)
    {
        if (this.OnClicked != GUISound.None)
            SFX.PostGUIEvent(this.OnClicked.ToString());
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (this.OnHovered != GUISound.None)
            SFX.PostGUIEvent(this.OnHovered.ToString());
    }

    public void OnEnable()
    {
        if (this.OnEnabled != GUISound.None)
            SFX.PostGUIEvent(this.OnEnabled.ToString());
    }

    public void OnDisable()
    {
		// OnDisable also fires while objects are torn down at quit, and this skips the sound in
		// that case.
		if (Game.isQuitting)
			return;

		if (this.OnDisabled != GUISound.None)
            SFX.PostGUIEvent(this.OnDisabled.ToString());

    }
}
