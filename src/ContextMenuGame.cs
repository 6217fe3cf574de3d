/*
 * Shows one shared popup menu of buttons built from ContextMenuItem entries. Show replaces the old
 * buttons, places the panel beside the pointer or a given point, and stores a close callback. Hide
 * runs that callback once and hides the panel. Clicking a button hides the menu, and so does a
 * left click outside any UI element.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Collections.Generic;

public class ContextMenuGame : MonoBehaviour
{
	public Canvas canvas;
	public Image prefabPanel;
	public Button prefabButton;

	private Image panel;
	private List<ContextMenuItem> contextMenuItems = new List<ContextMenuItem>();
	private System.Action onCloseAction;
	private static ContextMenuGame instance;

	public void Start()
	{
		panel = (Image)Instantiate(prefabPanel, Vector3.zero, Quaternion.identity);
		panel.transform.SetParent(canvas.transform);
		// Last sibling draws the panel above the canvas's other children.
		panel.transform.SetAsLastSibling();
		panel.rectTransform.anchoredPosition = Vector3.zero;
		panel.transform.localScale = Vector3.one;
		
		Hide();
	}

	private void Update()
	{
		if(panel.gameObject.activeSelf && !EventSystem.current.IsPointerOverGameObject() && Input.GetMouseButtonDown(0))
		{
			Hide();
		}
	}
	
	public static ContextMenuGame Instance
	{
		get
		{
			if (!instance)
			{
				instance = FindObjectOfType(typeof (ContextMenuGame)) as ContextMenuGame;
				
				if (!instance)
					instance = new ContextMenuGame();
			}

			return instance;
		}
	}
	
	public void Hide()
	{
		if(onCloseAction != null)
		{
			onCloseAction();
			onCloseAction = null;
		}

		panel.gameObject.SetActive(false);
	}
	
	public void Show(List<ContextMenuItem> items, Vector3? p = null, System.Action onCloseAction = null)
	{
		// A menu still open has its close callback run before it is replaced.
		if(this.onCloseAction != null)
		{
			this.onCloseAction();
			this.onCloseAction = null;
		}

		contextMenuItems.Clear();

		foreach(Transform child in panel.transform)
		{
			Destroy(child.gameObject);
		}

		foreach (ContextMenuItem item in items)
		{
			// Per-iteration copy so each listener calls its own item's action, read at click time.
			ContextMenuItem tempReference = item;

			System.Action<System.Action> actionThenClose = (otherAction) =>
			{
				otherAction();
				Hide();
			};

			Button clone = (Button) Instantiate(prefabButton);
			Text cloneText = (Text) clone.GetComponentInChildren(typeof(Text));

			cloneText.text = item.text;
			clone.transform.SetParent(panel.transform);
			clone.onClick.AddListener(() => actionThenClose(tempReference.action));
			item.button = clone;
			// force styles the new button even when the enabled flag is unchanged.
			item.SetEnabled(item.enabled, true);
			
			contextMenuItems.Add(item);
		}
		
		Vector3 pos = p == null ? Input.mousePosition : p.Value;
		pos.x += 5;
		panel.transform.position = pos;
		panel.gameObject.SetActive(true);
		// Stored last, so the callback fired above belongs only to the previous menu.
		this.onCloseAction = onCloseAction;
	}
}
