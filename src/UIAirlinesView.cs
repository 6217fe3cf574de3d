/*
 * Builds a clickable list of airline entries, one per airline in the current game, and each entry
 * opens the detail viewer for its airline when clicked. OnEnable destroys the previous entries and
 * recreates them with available airlines first. The dictionary maps each airline to its entry, so
 * ForceUpdate, which Update runs every frame, can refill every entry's texts and tooltip.
 * FillOutEntry expects the entry prefab to carry a Button, a HoverTooltip and at least four Text
 * children.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System;
using System.Linq;

public class UIAirlinesView : MonoBehaviour {
    public UIAirlineDetailView DetailViewer;

	public GameObject EntryPrefab;
    public GameObject EntryContainer;

    /// <summary>
    /// Rebuilt on each enable; Add throws if the game's airline list holds the same airline twice.
    /// </summary>
    private Dictionary<Airline, GameObject> EntriesByAirline = new Dictionary<Airline, GameObject>();

	void OnEnable () {
        ClearEntries();
        // Airlines that are unlocked come first.
        var orderedAirlines = Game.current.airlines.OrderByDescending(x => x.IsAvailable()).ToList();
        while(orderedAirlines.Count > 0) // this ensures all airlines are at least displayed.
        {
            var airline = orderedAirlines[0];
            CreateEntry(airline);
            orderedAirlines.RemoveAt(0);
        }
	}

    private void CreateEntry(Airline alc) {
        var obj = Instantiate(EntryPrefab).gameObject;

        obj.transform.SetParent(EntryContainer.transform, false);
        obj.GetComponent<Button>().onClick.AddListener(() => DetailViewer.ShowDetails(alc));
        FillOutEntry(obj, alc);
        EntriesByAirline.Add(alc, obj);
    }

    public void ForceUpdate()
    {
        foreach (var airline in EntriesByAirline.Keys)
        {
            FillOutEntry(EntriesByAirline[airline], airline);
        }
    }

    void Update()
    {
        ForceUpdate();
    }

    private void FillOutEntry(GameObject entry, Airline airline) {
        var available = airline.IsAvailable();
        // Offers are recomputed before AvailableOffers is counted below, and since Update calls
        // this path, that happens every frame for every airline.
        airline.ComputeOffers();
        entry.GetComponent<Button>().interactable = available;
        // Texts are read by index in hierarchy order: name, accepted offer count, offers per time
        // block, then interest.
        var texts = entry.GetComponentsInChildren<Text>();
        var tooltip = entry.GetComponent<HoverTooltip>();

        texts[0].text = airline.name;
        texts[1].text = airline.nAcceptedOffers.ToString();
        if (available) {
            // Shows morning, afternoon and night offer counts, e.g. two morning, none afternoon
            // and one night gives "2 / 0 / 1".
            texts[2].text = airline.AvailableOffers.Count(e => e.time_block == FlightSchema.TimeBlock.Morning).ToString() + " / " +
                airline.AvailableOffers.Count(e => e.time_block == FlightSchema.TimeBlock.Afternoon).ToString() + " / " +
                airline.AvailableOffers.Count(e => e.time_block == FlightSchema.TimeBlock.Night).ToString();
            // P0 formats a fraction as a whole percentage, so an interest of 0.456 shows as about
            // 46%.
            texts[3].text = airline.interest.ToString("P0");
        }
        else {
            texts[2].text = "-";
            texts[3].text = "N/A";
        }

        tooltip.Heading = airline.name;
        if (!available) {
            tooltip.SubHeading = "锁定";
            tooltip.OtherText = "\n<b>需求:</b>";
            foreach (var requirement in airline.FormattedRequirements()) {
                tooltip.OtherText += "\n   " + requirement;
            }
        }
        else {
            tooltip.SubHeading = airline.AircraftFleet.Count + "机组飞机类型";
            tooltip.OtherText = "点击检视额外细节" + airline.name;
        }

        tooltip.ForceUpdate(false);
    }

    private void ClearEntries() {
        foreach (var entry in EntriesByAirline.Values) {
            Destroy(entry);
        }
        EntriesByAirline.Clear();
    }
}
