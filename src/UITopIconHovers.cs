/*
 * Base for top-bar icon tooltips: Awake finds or adds a HoverTooltip, pins it below the icon and
 * sets its width, and while hovered LateUpdate re-pins it, lets the subclass refill its text
 * through SetText, then forces a redraw.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UITopIconHovers : MonoBehaviour {
    protected HoverTooltip box;
	protected RectTransform rect_transform;

	protected float PreferredWidth = 500;

    virtual protected void Awake () {
        box = GetComponent<HoverTooltip>();
        if (box == null) box = gameObject.AddComponent<HoverTooltip>();
		rect_transform = gameObject.GetComponent<RectTransform>();

		SetPosition();
        box.PreferredWidth = PreferredWidth;
    }
	private void SetPosition()
	{
		var pos = rect_transform.position;
		pos.y -= rect_transform.sizeDelta.y;
		box.IsForcedPosition = pos;
	}

    virtual protected void SetText()
    {
        
    }

    private void LateUpdate()
	{
		if (box != null && box.enabled && box.is_hovering)
		{
			// Move the box position on updates in case screen size changes
			SetPosition();

			SetText();
			box.ForceUpdate();
		}
	}
}
