using UnityEngine;
using UnityEngine.EventSystems;
using System.Collections.Generic;

/// <summary>
/// Attach this script as a parent of the draggable game object
/// </summary>
[RequireComponent(typeof(EventTrigger))]
public class UIDraggable : MonoBehaviour
{
	/// <summary>
	/// This GameObject will be dragged.
	/// </summary>
	public GameObject DialogWindow;

	public bool ReturnToOriginalPosition = false;

	public GameObject ResizeHandle;
	public bool Resizeable = false;
	public List<GameObject> AlsoCloseOnClose = new List<GameObject>();
	private RectTransform DialogWindowRectTransform;
	/// <summary>
	/// Position the window returns to when it is enabled again.
	/// </summary>
	private Vector3 original_position = Vector3.zero;
	private Canvas _MainCanvas;
	private Rect screenRect;

	/// <summary>
	/// The canvas is looked up once, on first use, and a GraphicRaycaster is added if the window
	/// lacks one so it can receive pointer events.
	/// </summary>
	public Canvas MainCanvas {
		get { 
			if (_MainCanvas == null) {
				_MainCanvas = DialogWindow.GetComponent<Canvas> ();
				if (DialogWindow.GetComponent<UnityEngine.UI.GraphicRaycaster> () == null) {
					DialogWindow.AddComponent<UnityEngine.UI.GraphicRaycaster> ();
				}
			}
			return _MainCanvas;
		}
	}
	/// <summary>
	/// This script must be attached to a parent object of the UI element which will
	/// be dragged.
	/// </summary>
	void Start()
	{
		DialogWindowRectTransform = DialogWindow.GetComponent<RectTransform> ();
		// Bind to the drag position event.
		Util.AddEventHandler(DialogWindow.gameObject, EventTriggerType.PointerDown, (eventData) => {
			Game.current.ui.SetFocus(MainCanvas);
		});
		Util.AddEventHandler(this.gameObject, EventTriggerType.PointerDown, (eventData) => {
			Game.current.ui.SetFocus(MainCanvas);	
		});
		Util.AddEventHandler(this.gameObject, EventTriggerType.Drag, (eventData) => {
			OnDragPosition(eventData);
		});
		// The resize handler is only bound when Resizeable is set at Start; changing it later has
		// no effect.
		if (Resizeable && ResizeHandle != null) {
			Util.AddEventHandler (ResizeHandle, EventTriggerType.Drag, (eventData) => {
				OnDragResize (eventData);
			});
		}
	}

	/// <summary>
	/// Called while you're dragging this UI element.
	/// </summary>
	void OnDragPosition(BaseEventData eventData)
	{
		// Position before the move, restored if any corner would leave the screen.
		Vector3 last_position = new Vector3 (DialogWindow.transform.position.x, DialogWindow.transform.position.y, DialogWindow.transform.position.z);
		DialogWindow.transform.position += new Vector3((eventData as PointerEventData).delta.x, (eventData as PointerEventData).delta.y, 0);
		// Rebuilt on every drag so a changed screen size is picked up.
		screenRect = new Rect (0, 0, Screen.width, Screen.height);
		DialogWindowRectTransform.GetWorldCorners (windowCorners);

		// A single corner outside the screen undoes the whole step, so the window sticks at the
		// edge instead of sliding along it.
		foreach (Vector3 corner in windowCorners) {
			if (!screenRect.Contains (corner)) {
				DialogWindow.transform.position = last_position;
				break;
			}
		}
	}

	private Vector3[] windowCorners = new Vector3[4];

	/// <summary>
	/// Screen y grows upward while the window grows downward from its top, so the vertical delta is
	/// negated; the size has no lower bound here.
	/// </summary>
	void OnDragResize(BaseEventData eventData) {
		DialogWindowRectTransform.sizeDelta = DialogWindowRectTransform.sizeDelta + new Vector2 ((eventData as PointerEventData).delta.x, (eventData as PointerEventData).delta.y * -1f);
	}
	void OnEnable(){
		if (ReturnToOriginalPosition) {
			// Vector3.zero means no position has been stored yet, so a window whose real position
			// is the origin is never returned to.
			if (original_position != Vector3.zero) {
				DialogWindow.transform.position = original_position;
			}
			if (original_position == Vector3.zero) {
				original_position = DialogWindow.transform.position;
			}
		}
		if (MainCanvas == null) {
			Debug.Log ("Null for: " + DialogWindow.name);
		} else {
			Game.current.ui.SetFocus(MainCanvas);
		}
	}

	void OnDisable(){
		// Also hides every linked window; inactive entries are simply set inactive again.
		Game.current.ui.LoseFocus (MainCanvas);
		if (AlsoCloseOnClose != null && AlsoCloseOnClose.Count > 0) {
			foreach (GameObject alsoClose in AlsoCloseOnClose) {
				alsoClose.SetActive (false);
			}
		}
	}
}
