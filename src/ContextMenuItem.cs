/*
 * Holds a menu entry's label, action and enabled flag, and styles its Button once ContextMenuGame
 * assigns one.
 */
using UnityEngine;
using UnityEngine.UI;

[System.Serializable]
public class ContextMenuItem {
	public string text;
	public System.Action action;
	public Button button;
	public bool enabled = true;

	public ContextMenuItem(string text, System.Action action, bool enabled = true) {
		this.text = text;
		this.action = action;
		SetEnabled(enabled);
	}

	public void SetText(string name)
	{
		if(button != null)
		{
			Text item = button.GetComponentInChildren(typeof(Text)) as Text;
			item.text = name;
		}
	}

	public void SetEnabled(bool enabled, bool force = false)
	{
		// Without force, a call that leaves the flag unchanged does nothing; with no button, only
		// the flag is stored, as in the constructor.
		if(this.enabled != enabled || force)
		{
			this.enabled = enabled;

			if(button != null)
			{
				button.transform.localScale = Vector3.one;

				Text text = button.GetComponentInChildren<Text>();
				// A disabled Button component ignores clicks, and grey italic text marks the
				// entry.
				button.enabled = enabled;

				if(enabled) {
					text.color = Color.black;
					text.fontStyle = FontStyle.Normal;
				} else {
					text.color = new Color(0.5f, 0.5f, 0.5f);
					text.fontStyle = FontStyle.Italic;
				}
			}
		}
	}
}
