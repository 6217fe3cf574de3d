using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

/// <summary>
/// One gate's line of the master schedule: a block for each accepted flight at the gate, from its
/// arrival to its departure minute. Dragging a block moves the flight in 15 minute steps within its
/// time block, or onto the gate of a row above or below; a right click offers to cancel it.
/// </summary>
public class UIMasterScheduleRow : MonoBehaviour {

    [HideInInspector]
    public AircraftGate gate;
    [HideInInspector]
    public float rowPosY;

    /// <summary>
    /// x of minute 0 in the row, and the width of one 15 minute interval.
    /// </summary>
    public int offset = 0;
    public int units_per_interval = 20;
    public Color blockColor = new Color(0.2f, 0.5f, 0.9f, 0.9f);

    private UIMasterScheduleEditor editor;
    private List<FlightSchema> shown = new List<FlightSchema>();
    private List<RectTransform> blocks = new List<RectTransform>();
    private RectTransform draggedBlock;
    private Vector2 drag;

    void Start() {
        editor = GetComponentInParent<UIMasterScheduleEditor>();
    }

    void Update() {
        if (gate == null)
            return;

        List<FlightSchema> flights = FlightsAt(gate);
        if (!SameFlights(flights))
            Rebuild(flights);

        for (int i = 0; i < shown.Count; i++) {
            float x = offset + shown[i].ArrivalTime / 15f * units_per_interval;
            // While dragged, a block follows the pointer in whole intervals.
            if (blocks[i] == draggedBlock)
                x += Mathf.Round(drag.x / units_per_interval) * units_per_interval;
            blocks[i].anchoredPosition = new Vector2(x, 2f);
            blocks[i].SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, (shown[i].DepartureTime - shown[i].ArrivalTime) / 15f * units_per_interval);
        }
    }

    static List<FlightSchema> FlightsAt(AircraftGate at) {
        var flights = new List<FlightSchema>();
        foreach (Airline airline in Game.current.airlines)
            flights.AddRange(airline.AcceptedOffers.FindAll(e => e.gate == at));
        return flights;
    }

    bool SameFlights(List<FlightSchema> flights) {
        if (flights.Count != shown.Count)
            return false;
        for (int i = 0; i < flights.Count; i++) {
            if (flights[i] != shown[i])
                return false;
        }
        return true;
    }

    void Rebuild(List<FlightSchema> flights) {
        foreach (var block in blocks)
            Destroy(block.gameObject);
        blocks.Clear();
        shown = flights;

        float height = GetComponent<RectTransform>().sizeDelta.y - 4f;
        foreach (FlightSchema flight in flights) {
            var schema = flight;
            var obj = new GameObject(schema.DisplayNumber);
            var rect = obj.AddComponent<RectTransform>();
            obj.transform.SetParent(transform, false);
            rect.pivot = new Vector2(0, 0);
            rect.anchorMin = new Vector2(0, 0);
            rect.anchorMax = new Vector2(0, 0);
            rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
            obj.AddComponent<Image>().color = blockColor;

            var label = new GameObject("label");
            label.transform.SetParent(obj.transform, false);
            var text = label.AddComponent<Text>();
            text.font = Game.current.GameFont;
            text.fontSize = 16;
            text.alignment = TextAnchor.MiddleLeft;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.text = schema.airline_name + " " + schema.DisplayNumber;

            Util.AddEventHandler(obj, EventTriggerType.PointerDown, e => OnBlockDown(schema, rect));
            Util.AddEventHandler(obj, EventTriggerType.Drag, e => drag += (e as PointerEventData).delta);
            Util.AddEventHandler(obj, EventTriggerType.PointerUp, e => OnBlockUp(schema));
            blocks.Add(rect);
        }
    }

    void OnBlockDown(FlightSchema schema, RectTransform block) {
        if (Input.GetMouseButton(1)) {
            PromptCancellation(schema);
            return;
        }
        draggedBlock = block;
        drag = Vector2.zero;
        editor.ShowAllowedTimes(schema.time_block);
    }

    /// <summary>
    /// The flight moves only if it still arrives within its time block, the target gate fits its
    /// aircraft and no other flight holds that gate in the new times; otherwise it stays.
    /// </summary>
    void OnBlockUp(FlightSchema schema) {
        if (draggedBlock == null)
            return;
        draggedBlock = null;
        editor.HideAllowedTimes();

        int shift = Mathf.RoundToInt(drag.x / units_per_interval) * 15;
        float rowHeight = GetComponent<RectTransform>().sizeDelta.y;
        // Rows are listed top to bottom, so dragging down goes to the following gates.
        int rows = rowHeight > 0f ? Mathf.RoundToInt(-drag.y / rowHeight) : 0;
        AircraftGate target = rows == 0 ? gate : editor.GetGateRelative(this, rows);
        if (shift == 0 && target == gate)
            return;

        int arrival = schema.ArrivalTime + shift;
        int departure = schema.DepartureTime + shift;
        bool free = target != null && FlightsAt(target).TrueForAll(e => e == schema || departure < e.ArrivalTime || e.DepartureTime < arrival);
        if (!free || !FlightSchema.ValidateArrivalTime(schema.time_block, arrival) || !target.IsBigEnough(schema.aircraft_type)) {
            SFX.PlayErrorSound();
            return;
        }

        schema.ArrivalTime = arrival;
        schema.DepartureTime = departure;
        schema.gate = target;
        schema.UpdateTomorrowsFlightTimes();
    }

    void PromptCancellation(FlightSchema schema) {
        editor.Cancellation_Text.text = "<b>取消航班 " + schema.name + "？</b>\n罚款：" + (schema.airline.Income_NewFlightBonus_PerFlight * 2d).ToString("C0");
        editor.Cancellation_ConfirmBtn.onClick.RemoveAllListeners();
        editor.Cancellation_ConfirmBtn.onClick.AddListener(() => {
            schema.Terminate();
            editor.Cancellation_ConfirmBox.SetActive(false);
        });
        editor.Cancellation_DoNotConfirmBtn.onClick.RemoveAllListeners();
        editor.Cancellation_DoNotConfirmBtn.onClick.AddListener(() => editor.Cancellation_ConfirmBox.SetActive(false));
        editor.Cancellation_ConfirmBox.SetActive(true);
    }
}
