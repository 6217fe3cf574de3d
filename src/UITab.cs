/*
 * Builds the action controls of an inspection tab. Reset destroys the controls built earlier and,
 * in debug builds, adds a debug toggle button. AddButton and AddDropdown create copies of their
 * prefabs inside ActionContainer and record them, so the next Reset removes them. Every button
 * also closes the dialog or reloads the inspector after its own action runs.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using System.Collections.Generic;

public class UITab : MonoBehaviour
{
	public GameObject ActionContainer;

	public GameObject button;
	public GameObject dropdown;

	public Text BodyText;

	private List<GameObject> Actions = new List<GameObject>();

	private void ToggleDebug() {
		// The panel toggled is the third ancestor above the body text.
		var transform = BodyText.gameObject.transform.parent.parent.parent;

		transform.gameObject.SetActive(!transform.gameObject.activeSelf);
	}

	public void OnDisable() {
		if (Game.isQuitting) { return; }
		// The "Blocker" is looked up under this object's grandparent and removed, except while the
		// game is quitting.
		if (gameObject.transform.parent.parent.FindChild("Blocker") != null) {
			Destroy(gameObject.transform.parent.parent.FindChild("Blocker").gameObject);
		}
	}

	public void Reset() {
		foreach (GameObject Obj in Actions) {
			Destroy(Obj);
		}

		Actions.Clear();

		if (Debug.isDebugBuild) {
			AddButton("Toggle Debug", ToggleDebug);
		}
	}

	public void AddDropdown (string label, List<string> options, UnityAction<int> action, int selected = 0) {
		GameObject d = (GameObject)Instantiate(dropdown);
		d.transform.SetParent(ActionContainer.transform, false);
		d.name = label;

		d.GetComponentInChildren<Text>().text = label;

		// The listener is attached before value is set, so a selected index other than the current
		// one can fire action right away.
		d.GetComponent<Dropdown>().onValueChanged.AddListener(action);
		d.GetComponent<Dropdown>().AddOptions(options);
		d.GetComponent<Dropdown>().value = selected;
		
		Actions.Add(d);
	}

	public GameObject AddButton (string action_name, UnityAction action, string disabledReason = null, bool closeOnClick = false) {
		GameObject b = (GameObject)Instantiate(button);	
		b.transform.SetParent(ActionContainer.transform, false);
		b.name = action_name;	
		
		b.GetComponentInChildren<Text>().text = action_name;

		// With a reason given, the text turns grey and a click plays the invalid sound and logs
		// the reason instead of running action.
		if (disabledReason == null) {
			b.GetComponent<Button>().onClick.AddListener( action ); 
		} else {
			b.GetComponentInChildren<Text>().color = Color.grey;
			b.GetComponent<Button>().onClick.AddListener( delegate { OnDisabledButtonClick(disabledReason); } );
		}

		// This listener is added after the action's own, so it runs after it.
		if (closeOnClick) {
			b.GetComponent<Button>().onClick.AddListener( () => Game.current.ui.GetComponent<UISelectableObject>().CloseDialog() );
		} else {
			b.GetComponent<Button>().onClick.AddListener( () => Game.current.ui.GetComponent<UISelectableObject>().Inspect_Reload() );
		}
		
		Actions.Add(b);

		return b;
	}

	private void OnDisabledButtonClick(string reason) {
		AkSoundEngine.PostEvent("GUI_Placement_Invalid", Game.current.gameObject);
		
		Debug.Log("Error: Can't [verb] because " + reason);
	}
}
