/*
 * Builds the detail panel for one airline: key/value rows for bonuses and top concerns, an icon
 * per fleet aircraft, and a row per available daily flight offer with its own accept button, plus
 * an accept-all button. Each build first destroys the previous build's rows and listeners, so
 * ShowDetails can run repeatedly. Accepting one or all offers refreshes the index view, then
 * rebuilds this panel for the same airline.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

public class UIAirlineDetailView : MonoBehaviour {
	[Header("Airlines::Index View")]
	public UIAirlinesView IndexView;
    [Header("K=>V Entries")]
	public GameObject KVEntry_Prefab;
	public GameObject KVEntriesContainer;
    [Header("Aircraft Fleet")]
    public GameObject FleetContainer;
    [Header("Daily Flight (new/available)")]
    public GameObject DailyFlightEntry_Prefab;
    public GameObject DailyFlightsContainer;
    public Button AddAllBtn;

    /// <summary>
    /// Each list holds the rows one section instantiated so ClearDetails can destroy them on the
    /// next build.
    /// </summary>
    private List<GameObject> KVEntries = new List<GameObject>();
    private List<GameObject> FleetEntries = new List<GameObject>();
    private List<GameObject> DailyFlightEntries = new List<GameObject>();
    
    public void ShowDetails(Airline al)
    {
        // Without this, showing again after an accept would duplicate every row and stack another
        // accept-all listener, so one click would accept repeatedly.
        this.ClearDetails();

        // Runs before any offer list or offer count below is read.
        al.ComputeOffers();
        AddAllBtn.onClick.AddListener(() => AcceptAllDailyFlights(al));

        gameObject.SetActive(true);
        
        Text[] texts = gameObject.GetComponentsInChildren<Text>();
        // The first Text found in the panel's hierarchy is taken as the title.
        texts[0].text = al.name;
        AddDetailEntry("Acceptance Bonus", al.Income_NewFlightBonus_PerFlight.ToString("C0") + "每新排定航班");
        AddDetailEntry("中止协议费用", (al.Income_NewFlightBonus_PerFlight * 2f).ToString("C0") + "每新排定航班");

        AddDetailEntry("", "");
        AddDetailEntry(al.Name + "首要关注：", "");

        // Highest weight first; weights of 0.2 or less are skipped, e.g. weights 0.5, 0.1, 0.3
        // list as 0.5 then 0.3.
        foreach(Airline.ConcernSet c in  al.Concerns.OrderByDescending(x => x.Weight))
        {
            if (c.Weight <= 0.2)
                continue;
            AddDetailEntry("", c.ConcernString());
        }

        foreach(GameObject plane_go in al.AircraftFleet)
        {
            GameObject fleet_icon_go = new GameObject();
            fleet_icon_go.transform.SetParent(FleetContainer.transform, false);
            // D2 pads the set index to two digits, so index 3 gives a sprite name ending in "_03".
            fleet_icon_go.AddComponent<Image>().sprite = SpriteManager.Get("S" + plane_go.GetComponent<Agent.Aircraft>().SpriteNamePrefix + "_" + al.SpriteSetIndex.ToString("D2"));
            FleetEntries.Add(fleet_icon_go);

            HoverTooltip tooltip = fleet_icon_go.AddComponent<HoverTooltip>();
            tooltip.Heading = plane_go.name;
            tooltip.SubHeading = plane_go.GetComponent<Agent.Aircraft>().Capacity + "最大乘客";
        }

        foreach(FlightSchema sched in al.AvailableOffers)
            AddDailyFlightEntry(sched);

        AddAllBtn.GetComponentInChildren<Text>().text = "Accept All (" + al.nAvailableOffersWeCanAccomodate + ")";
        HoverTooltip tooltip_add_all = AddAllBtn.gameObject.GetComponent<HoverTooltip>();
        
        // Reused if already present, because every rebuild reaches this line again.
        if (tooltip_add_all == null)
            tooltip_add_all = AddAllBtn.gameObject.AddComponent<HoverTooltip>();
        tooltip_add_all.Heading = $"{al.nAvailableOffersWeCanAccomodate} {al.name}供应";
        // Per-flight bonus times the acceptable count, e.g. 500 × 3 = 1500, shown as currency with
        // no decimals.
        tooltip_add_all.SubHeading = "总签约加成：" + (al.Income_NewFlightBonus_PerFlight * al.nAvailableOffersWeCanAccomodate).ToString("C0");
        tooltip_add_all.OtherText = "这些新航班将立即加入你的航班列表当中。至少需要2小时路程的航班将在今天立即开始服务；其余的将于明天开始定期的航班服务。";
        // The difference is reported as locked offers, e.g. 5 available and 3 acceptable gives 2.
        if (al.nAvailableOffers != al.nAvailableOffersWeCanAccomodate) 
        {
            tooltip_add_all.OtherText += "\n\n<color=red><b>" +
                (al.nAvailableOffers - al.nAvailableOffersWeCanAccomodate) +
                "供应已锁定</b></color>\n你的机场未达到该类型飞机的所需要求。";
        }
    }

    private void AddDailyFlightEntry(FlightSchema offer)
    {
        GameObject container = Instantiate(DailyFlightEntry_Prefab).gameObject;
        container.transform.SetParent(DailyFlightsContainer.transform, false);
        container.SetActive(true);

        Text[] texts = container.GetComponentsInChildren<Text>();
        texts[0].text = offer.aircraft_type.name;
        texts[1].text = offer.time_block.ToString();
        texts[2].text = "接受";

        Button accept_btn = container.GetComponentInChildren<Button>();
        accept_btn.onClick.AddListener(() => AcceptDailyFlight(offer));
        
        // An offer that can't be accommodated keeps its row but gets a disabled button and a
        // tooltip listing its errors, one per line.
        bool is_accomodateable = offer.CanBeAccomodated(); 
        accept_btn.interactable = is_accomodateable;
        if (! is_accomodateable)
        {
            HoverTooltip tip = accept_btn.gameObject.AddComponent<HoverTooltip>();
            tip.SubHeading = "<color=red><b>锁定！</b></color>";
            tip.OtherText = string.Join("\n", offer.errors.Select((string e) => " " + e).ToArray());
        }
        DailyFlightEntries.Add(container);
    }
    
    private void AcceptAllDailyFlights(Airline airline)
    {
        airline.AcceptAll();
        IndexView.ForceUpdate();
        // Rebuilds the panel because accepting changes the offers and counts shown.
        this.ShowDetails(airline);
    }

    private void AcceptDailyFlight(FlightSchema offer)
    {
        offer.Accept();
        IndexView.ForceUpdate();
        this.ShowDetails(offer.airline);
    }
    
    private void AddDetailEntry(string key, string value)
    {
        GameObject container = Instantiate(KVEntry_Prefab).gameObject;
        container.transform.SetParent(KVEntriesContainer.transform, false);

        Text[] texts = container.GetComponentsInChildren<Text>();
        texts[0].text = "<b>" + key + "</b>";
        texts[1].text = value;

        // A row with an empty value is a heading or spacer, so its key may overflow sideways
        // instead of wrapping into the key column.
        if (value == "")
        {
            texts[0].horizontalOverflow = HorizontalWrapMode.Overflow;
            texts[0].verticalOverflow = VerticalWrapMode.Overflow;
        }
        else
        {
            texts[0].horizontalOverflow = HorizontalWrapMode.Wrap;
            texts[0].verticalOverflow = VerticalWrapMode.Overflow;
        }

        KVEntries.Add(container);
    }

    private void ClearDetails()
    {
        // The lists are cleared at once so the next build starts empty; removing listeners drops
        // the previous airline's accept-all closure.
        foreach(GameObject go in FleetEntries)
            Destroy(go);
        FleetEntries.Clear();

        foreach (GameObject go in KVEntries)
            Destroy(go);
        KVEntries.Clear();

        foreach (GameObject go in DailyFlightEntries)
            Destroy(go);
        DailyFlightEntries.Clear();
        
        AddAllBtn.onClick.RemoveAllListeners();
    }
}
