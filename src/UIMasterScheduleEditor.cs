/*
 * Shows one schedule row per aircraft gate, each with a matching heading and grid line, and
 * rebuilds all of them whenever the gate count differs from the row count. PopulateGates fills
 * rows and gate_heading together and ClearEntries empties both, so at build time their indices
 * line up with Game.current.AircraftGate_All. Rows look up neighbouring gates through
 * GetGateRelative. ShowAllowedTimes and HideAllowedTimes add and remove a green overlay that marks
 * a time block. A scroll listener keeps the gate header row in view horizontally as the content
 * scrolls.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Collections.Generic;
using System;

public class UIMasterScheduleEditor : MonoBehaviour {

    public GameObject Cancellation_ConfirmBox;
    public TMPro.TextMeshProUGUI Cancellation_Text;
    public Button Cancellation_ConfirmBtn;
    public Button Cancellation_DoNotConfirmBtn;

    public GameObject Row_Prefab;
    public GameObject RowContainer;
    public GameObject HeaderRow;
    public ScrollRect scrollRect;
    public GameObject gateHeadingContainer;

    private int initial_count;
    private GameObject allowed_times_display;
    public Vector2 minMaxYPos = Vector2.zero;

    /// <summary>
    /// Returns the gate of the row that is relative places away from row, e.g. -1 gives the row
    /// above. Positions outside the list return null, and a row that is not found counts as index
    /// -1.
    /// </summary>
    public AircraftGate GetGateRelative(UIMasterScheduleRow row, int relative)
    {
        var loc = rows.IndexOf(row) + relative;
        if(loc >= rows.Count || loc < 0)
        {
            return null;
        }
        return rows[loc].gate;
    }

    public void OnEnable()
    {
        // Sensitivity is the base coefficient times zoomSpeed01 times 5, with a floor of 1, e.g.
        // zoomSpeed01 0.6 gives three times the base and 0.1 gives the base itself.
        scrollRect.scrollSensitivity = Game.current.ScrollCoefficient * Mathf.Max(1.0f, Game.current.globalGameSettings.zoomSpeed01 * 5f);
        // Listeners are cleared first so repeated enables do not stack duplicate callbacks.
        scrollRect.onValueChanged.RemoveAllListeners();
        scrollRect.onValueChanged.AddListener(e => updateGateNumberPosition());

        UpdateAll();
        Cancellation_ConfirmBox.SetActive(false);
    }

    private void updateGateNumberPosition()
    {
        // Moves the header by the negative of the grandparent's x position and keeps its own y,
        // cancelling horizontal scrolling for the header only.
        HeaderRow.GetComponent<RectTransform>().localPosition = new Vector2(-HeaderRow.transform.parent.parent.transform.localPosition.x, HeaderRow.GetComponent<RectTransform>().localPosition.y);
    }
    

    private List<UIMasterScheduleRow> rows = new List<UIMasterScheduleRow>();
    private List<Text> gate_heading = new List<Text>();
    

    public void UpdateAll()
    {
        ClearEntries();
        PopulateGates();
    }
    void Update()
    {
        // This is polled every frame and compares counts only, so replacing a gate without
        // changing the count does not trigger a rebuild.
        if(Game.current.AircraftGate_All.Count != rows.Count)
        {
            UpdateAll();
        }
    }


    private void PopulateGates()
    {
        int i = 0;

        foreach (AircraftGate gate in Game.current.AircraftGate_All)
        {
            var rowObj = Instantiate(Row_Prefab).gameObject;
            rowObj.transform.SetParent(RowContainer.transform, false);
            var row = rowObj.GetComponent<UIMasterScheduleRow>();
            row.rowPosY = row.transform.localPosition.y + 12;
            row.gate = gate;
            rows.Add(row);
            CreateGateHeading(gate);
            rowObj.SetActive(true);
            i++;
        }
        // Moving the header's parent to the end of its sibling list makes it draw above the rows.
        HeaderRow.transform.parent.transform.SetAsLastSibling();
    }

    private void CreateGateHeading(AircraftGate gate)
    {
        var obj = new GameObject(gate.Name);
        obj.transform.SetParent(gateHeadingContainer.transform, false);
        obj.transform.SetAsLastSibling();
        var text = obj.AddComponent<Text>();
        text.horizontalOverflow = HorizontalWrapMode.Overflow;
        text.verticalOverflow = VerticalWrapMode.Overflow;
        text.alignment = TextAnchor.MiddleRight;
        text.font = Game.current.GameFont;
        // Every size other than Large is labelled XTRA LARGE.
        text.text = gate.Name + "\n" + (gate.Size == Airport.Size.Large ? "<size=16>LARGE</size>" : "<size=16>XTRA LARGE</size>");
        text.lineSpacing = 0.5f;
        text.fontSize = 22;
        // Horizontal grid line built in code, so it needs no prefab or children.
        var gridLine = new GameObject("horiz grid line");
        var rect = gridLine.AddComponent<RectTransform>();
        gridLine.transform.SetParent(obj.transform, false);
        rect.pivot = new Vector2(0, 0);
        rect.anchorMax = new Vector2(0, 0);
        rect.anchorMin = new Vector2(0, 0);
        // The line is anchored at the heading's bottom-left corner and is 3000 units wide and 2
        // high, drawn in white at 70% opacity.
        rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 3000);
        rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 2);
        var image = gridLine.AddComponent<Image>();
        Color color = Color.white;
        color.a = 0.7f;
        image.color = color;

        gate_heading.Add(text);
    }

    void OnDisable()
    {
        HideAllowedTimes();
    }

    public void HideAllowedTimes()
    {
        if (allowed_times_display != null)
        {
            // Once destroyed, the field compares equal to null under Unity's overloaded ==, so a
            // second call does nothing.
            DestroyImmediate(allowed_times_display);
        }
    }
	/// <summary>
	/// Converts the block's range into units of 15, e.g. 360 and 720 become 24 and 48, which gives
	/// a width of (48 - 24 + 8) times the first row's units_per_interval. At least one row must
	/// exist, because rows[0] is read.
	/// </summary>
	public void ShowAllowedTimes(FlightSchema.TimeBlock timeBlock = FlightSchema.TimeBlock.Night)
    {
        int start, end;
        FlightSchema.TimeBlockRange(timeBlock, out start, out end);
        start = start / 15;
        end = end / 15;

        allowed_times_display = new GameObject("allowed times display");
        allowed_times_display.transform.SetParent(RowContainer.transform, false);
        // ignoreLayout keeps the overlay out of the container's layout group, and making it the
        // first sibling draws it behind the rows.
        allowed_times_display.AddComponent<LayoutElement>().ignoreLayout = true;
        allowed_times_display.transform.SetAsFirstSibling();
        var color = Color.green;
        color.a = 0.3f;
        allowed_times_display.AddComponent<Image>().color = color;
        allowed_times_display.GetComponent<RectTransform>().pivot = new Vector2(0, 1);
        allowed_times_display.GetComponent<RectTransform>().anchorMin = new Vector2(0, 0);
        allowed_times_display.GetComponent<RectTransform>().anchorMax = new Vector2(0, 0);
        allowed_times_display.GetComponent<RectTransform>().SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, (end - start + 8) * rows[0].units_per_interval);
        allowed_times_display.GetComponent<RectTransform>().SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 2000);
        allowed_times_display.GetComponent<RectTransform>().localPosition = new Vector3(rows[0].offset + (start * 20), 0);
    }

    private void ClearEntries()
    {
        foreach (var row in rows)
        {
            DestroyImmediate(row.gameObject); // CANNOT Destroy() here because it won't be removed immediately from the rowContainer layout group and that will cause problems.
        }
        rows.Clear();
        foreach(var head in gate_heading)
        {
            DestroyImmediate(head.gameObject);
        }
        gate_heading.Clear();
    }

}
