using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The flight status board: an entry for each of today's flights with its times and status, filled
/// each time the board is shown.
/// </summary>
public class UIFlightStatus : MonoBehaviour {

    public GameObject EntryPrefab;
    public GameObject EntryContainer;

    private List<GameObject> entries = new List<GameObject>();

    void OnEnable() {
        foreach (var entry in entries) {
            Destroy(entry);
        }
        entries.Clear();

        foreach (Flight flight in Game.current.flightScheduler.Today) {
            var entry = Instantiate(EntryPrefab);
            entry.transform.SetParent(EntryContainer.transform, false);
            // The entry's Text children are used by position: 0 flight, 1 times, 2 status.
            var texts = entry.GetComponentsInChildren<Text>();
            texts[0].text = flight.flightSchema.name;
            texts[1].text = flight.FormatTime(flight.arrivalTime) + " - " + flight.FormatTime(flight.departureTime);
            texts[2].text = flight.FlightStatus();
            entries.Add(entry);
        }
    }
}
