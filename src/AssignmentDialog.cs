/*
 * A floating panel follows an assignable object and works in two modes. For the selected source it
 * shows the assignment count and a Close button. For a candidate target it shows Assign or
 * Unassign, plus a queue-type dropdown when the target has SmartQueueGeometry. IsSource or
 * IsTarget sets the world anchor, and Update then projects that anchor onto the "UI" canvas each
 * frame and scales the panel with camera zoom. Hovering an unassigned target starts a pulsing
 * Vectrosity curve preview, which Reset removes.
 */
using Newtonsoft.Json;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Vectrosity;

public class AssignmentDialog : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
	public IAssignable source;
	public IAssignable target;
    SmartQueueGeometry geo;

	public Text txt;
	public Button btn;
    public Dropdown dropdown;

	private Image image;
	private GameObject ui;
    private RectTransform canvas;
    private RectTransform self;
	private Vector3 anchoredWorldPosition;
	private Vector2 viewport;
    private bool targetIsAssigned;

	private bool bScaleToCameraZoom = true;
	private float minScale = 0.3f;
	private float maxScale = 0.6f;

    public void IsSource(IAssignable source)
    {
        this.source = source;
        anchoredWorldPosition = FindGoodSpot(source);

        // Text + Close Button
        List<IAssignable> links = Game.current.assignments.GetEdges(source);
        txt.text = source.Name + "\n" + links.Count + " assigned";
        txt.fontStyle = FontStyle.Italic;
        btn.GetComponentInChildren<Text>().text = "Close";
        // Clearing listeners first keeps repeated calls, such as from Reload, from stacking
        // duplicate handlers.
        btn.onClick.RemoveAllListeners();
        btn.onClick.AddListener(() =>
        {
            Game.current.assignments.OnUnselected();
        });
    }

    public void IsTarget(IAssignable source, IAssignable target)
    {
        this.source = source;
        this.target = target;
        anchoredWorldPosition = FindGoodSpot(target);

        // Text
        txt.text = target.Name;

        // Assign/Unassign Button
        btn.onClick.RemoveAllListeners();
        btn.onClick.AddListener(() =>
        {
            // The local flag flips before the assignment manager is told, so a later hover matches
            // the new state; OnPointerExit(null) removes any preview line that is showing.
            targetIsAssigned = !targetIsAssigned;
            OnPointerExit(null);
            Game.current.assignments.OnAssignment(target);
        });
        // The result is stored so OnPointerEnter can tell whether to draw a preview.
        if ((targetIsAssigned = Game.current.assignments.EdgeExists(source, target)))
            btn.GetComponentInChildren<Text>().text = "Unassign";
        else
            btn.GetComponentInChildren<Text>().text = "Assign";

        // Dropdown for zone?
        if ((geo = target.gameObject.GetComponent<SmartQueueGeometry>()) != null)
        {
            dropdown.gameObject.SetActive(true);
            // Listeners are removed before value is set, so that assignment cannot fire an older
            // SetType handler.
            dropdown.onValueChanged.RemoveAllListeners();
            // The dropdown index is the enum's integer value, so option order must match
            // SmartQueue.Type.
            dropdown.value = (int)geo.queue.type;
            geo.SetVisible(true);
            dropdown.onValueChanged.AddListener((int id) =>
            {
                geo.queue.SetType((SmartQueue.Type)id);
            });
        }
    }

    private Vector3 FindGoodSpot(IAssignable a)
    {
        // Source is a placeable object
		var p = a.gameObject.GetComponent<PlaceableObject> ();
		// Placeable objects anchor at their renderer bounds centre, zones at their midpoint, and
		// anything else at its transform position.
		if (p != null)
        {
			return p.renderer.bounds.center;
        }
        // Source is a zone
        else if (a as Zone != null)
        {
            return (a as Zone).GetMidpoint();
        }

        return a.gameObject.transform.position;
    }

    /// <summary>
    /// Rebuilds from the stored references, using target mode whenever a target is set.
    /// </summary>
    public void Reload()
    {
        if(target != null)
        {
            IsTarget(source, target);
        }
        else
        {
            IsSource(source);
        }
    }


    #region (Unity Message Methods)
    // (Called when object is spawned)
    void Awake()
	{
		image = GetComponent<Image>();
	}

	// (Called when game object is destroyed)
	void OnDestroy()
    {
        if (Game.isQuitting)
            return;

		//Hide geometry of target if shown
		if (geo != null)
		    geo.SetVisible(false);
        Reset();
        dropdown.Hide();
    }

    void OnEnable()
    {
        dropdown.Hide();
    }

    // (Called after Awake and OnEnable)
    void Start()
	{
		ui = GameObject.Find("UI");
		transform.SetParent(ui.transform);
		self = GetComponent<RectTransform>();
        canvas = ui.GetComponent<RectTransform>();
    }

    // (Called after start)
    void Update()
    {
        // Set to world position
        viewport = Camera.main.WorldToViewportPoint(anchoredWorldPosition);
        // Positions are measured from the canvas centre: viewport 0.5 maps to 0, and viewport 1
        // maps to half the canvas size.
        self.anchoredPosition = new Vector2(viewport.x * canvas.sizeDelta.x - canvas.sizeDelta.x * 0.5f,
                                            viewport.y * canvas.sizeDelta.y - canvas.sizeDelta.y * 0.5f);
        if (bScaleToCameraZoom)
        {
            // At orthographicSize equal to minZoom the scale is 0.6 + 0.3 = 0.9; at twice minZoom
            // it is 0.3 + 0.3 = 0.6, and it approaches 0.3 as the camera zooms out.
            float newScale = ((CameraZoom.instance.minZoom / Camera.main.orthographicSize) * maxScale) + minScale;
            transform.localScale = new Vector3(newScale, newScale, 1);
        }
    }

    // (Called when object is being hovered over)
    public void OnPointerEnter(PointerEventData eventData)
    {
        transform.SetAsLastSibling();  // Most recent rendered - overlaps other views
        // A preview is only drawn for a target that is not yet assigned.
        if (target != null && !targetIsAssigned)
			StartCoroutine(ShowWhatTheLineWouldLookLike());
    }

    // (Called when object is no longer being hovered over)
    public void OnPointerExit(PointerEventData eventData)
	{
        Reset();
	}

    void Reset()
    {
        // The colour loop writes to new_line every frame, so it is stopped before the line is
        // destroyed.
        StopAllCoroutines();
        if (new_line != null)
        {
            new_line.StopDrawing3DAuto();
            new_line.active = false;
            VectorLine.Destroy(ref new_line);
            new_line = null;
        }
    }
    #endregion

    // Vectrosity Line
    VectorLine new_line;
    /// <summary>
    /// The coroutine never ends by itself; Reset stops it.
    /// </summary>
    IEnumerator ShowWhatTheLineWouldLookLike()
    {
        var originalColor = new Color(0, 1, 0, .5f);
        // A capacity of 100 points matches the 99 segments passed to MakeCurve below.
        new_line = new VectorLine("Assignment Line", new List<Vector3>(100), 2f);

        // Create points and lines
        Vector3[] curve_points = new Vector3[4];
        // The four points are start anchor, control, end anchor and control; both controls are the
        // same point.
        curve_points[0] = AssignableObjectManager.GetAnchorPoint(source.gameObject);
        curve_points[1] = AssignableObjectManager.GetControlPoint(source.gameObject, target.gameObject);
        curve_points[2] = AssignableObjectManager.GetAnchorPoint(target.gameObject);
        curve_points[3] = AssignableObjectManager.GetControlPoint(source.gameObject, target.gameObject);

        // Draw the line with Vectrosity
        new_line.lineType = LineType.Continuous;
        new_line.MakeCurve(curve_points, 99);

        new_line.color = originalColor;
        new_line.lineWidth = 2;
        new_line.active = true;
        new_line.Draw3DAuto();

        // Moves the line to z = -1 while keeping its x and y.
        new_line.rectTransform.gameObject.transform.position = new Vector3(
            new_line.rectTransform.gameObject.transform.position.x,
            new_line.rectTransform.gameObject.transform.position.y,-1);

        new_line.rectTransform.gameObject.GetComponent<MeshRenderer>().sortingLayerName = "UI";
        new_line.rectTransform.gameObject.GetComponent<MeshRenderer>().sortingOrder = 32000; // UI Layer on top
  
        // Aesthetics
        while (true)
        {
            // PingPong runs 0 to 1 and back every two seconds, fading between green and blue.
            new_line.color = Color.Lerp(originalColor, Color.blue, Mathf.PingPong(Time.time, 1));
            yield return null;
        }
    }
}
