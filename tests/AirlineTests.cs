/*
 * Drives the airline screens the way a player's clicks and keys would, then checks the game state
 * behind them. OpenAirline and OfferEntries find the airlines list, its detail view and the detail
 * view's offer rows. The tests accept offers through those rows and the accept-all button, cancel
 * a contract from the master schedule, and read the flight status board. Each test checks balance
 * changes against the airline's new-flight bonus and ends by requiring that no exception was
 * logged.
 */
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// The airline contracts as the player reaches them from the started default game: the airlines
/// list and an airline's offers (key U), the master schedule (key I) and the flight status board
/// (key E).
/// </summary>
public class AirlineTests
{
    // Key U, as UIKeybinding opens the list, then a click on the airline's entry.
    static UIAirlineDetailView OpenAirline(Airline airline)
    {
        // The view is searched with inactive children included, and must be the very object
        // UIButtons holds as its airlines menu, so the test opens what the key opens.
        var view = GameObject.Find("UI").GetComponentInChildren<UIAirlinesView>(true);
        Assert.Same(view.gameObject, GameObject.Find("UI").GetComponent<UIButtons>().airlinesMenu);
        // Activating the view and running one frame gives it the chance to fill its entry list
        // before it is searched.
        view.gameObject.SetActive(true);
        EngineLoop.RunFrame();
        // Single fails if no entry, or more than one, has the airline's name as its first Text.
        var entry = view.EntryContainer.transform.Cast<Transform>().Single(t => t.GetComponentsInChildren<Text>()[0].text == airline.name);
        Assert.True(entry.GetComponent<Button>().interactable);
        entry.GetComponent<Button>().onClick.Invoke();
        EngineLoop.RunFrame();
        Assert.True(view.DetailViewer.gameObject.activeSelf);
        Assert.Equal(airline.name, view.DetailViewer.GetComponentsInChildren<Text>()[0].text);
        return view.DetailViewer;
    }

    static Transform[] OfferEntries(UIAirlineDetailView detail)
    {
        // Each child of the daily flights container is one offer's row, in container order.
        return detail.DailyFlightsContainer.transform.Cast<Transform>().ToArray();
    }

    [Fact]
    public void OffersAreAcceptedFromTheDetailViewAndNightOffersRefusedWithoutRunwayLights()
    {
        var game = Start.NewGame();
        var skyway = game.airlines.First(a => a.IsAvailable());
        var detail = OpenAirline(skyway);
        var entries = OfferEntries(detail);
        Assert.Equal(skyway.nAvailableOffers, entries.Length);

        // A night offer's accept button is locked while no runway has lights, and its listener
        // does not accept it.
        var night = entries.First(e => e.GetComponentsInChildren<Text>()[1].text == "Night");
        Assert.False(night.GetComponentInChildren<Button>().interactable);
        // Invoking onClick directly ignores interactable, so this checks that the listener itself
        // refuses the night offer.
        night.GetComponentInChildren<Button>().onClick.Invoke();
        EngineLoop.RunFrame();
        Assert.Equal(0, skyway.nAcceptedOffers);
        Assert.All(skyway.AvailableOffers.Where(o => o.time_block == FlightSchema.TimeBlock.Night),
            o => Assert.Contains("需要至少一条升级过灯光的跑道。", o.errors));

        double balance = game._money.current_balance;
        // The first row with an unlocked button is taken; night rows are locked, so this is an
        // offer the airport can serve.
        OfferEntries(detail).First(e => e.GetComponentInChildren<Button>().interactable).GetComponentInChildren<Button>().onClick.Invoke();
        EngineLoop.RunFrame();
        var accepted = Assert.Single(skyway.AcceptedOffers);
        // One acceptance pays exactly one new-flight bonus.
        Assert.Equal(balance + skyway.Income_NewFlightBonus_PerFlight, game._money.current_balance);
        Assert.Same(accepted, Assert.Single(game.flightScheduler.Tomorrow).flightSchema);
        // The rows are read again after the click and still match the airline's current count of
        // available offers.
        Assert.Equal(skyway.nAvailableOffers, OfferEntries(detail).Length);

        // The other airline needs Operations researched and a large gate; its accept-all takes
        // what the airport can serve, and leaves night offers while no runway has lights.
        var bay = game.airlines.Single(a => a != skyway);
        var operations = game.Map().TechTreeLevels.First(t => t.tech_level == TechTreeLevel.TechTreeLevels.Operations);
        // Research must start, and one in-progress update of 3601 is run before the large gate is
        // placed.
        Assert.True(operations.BeginResearch());
        operations.Update_InProgress(3601);
        // The gate goes 60 tiles below the top of the map.
        Util.AddObjectProcedurally("Placeable/Large Airplane Gate", new Vector3(90, game.size_y - 60), PlaceableObject.Orientation.Back);
        EngineLoop.RunFrame();
        detail = OpenAirline(bay);
        var servable = bay.AvailableOffers.Where(o => o.CanBeAccomodated()).ToList();
        // The button's label counts only offers CanBeAccomodated allows at this moment.
        Assert.Equal("Accept All (" + servable.Count + ")", detail.AddAllBtn.GetComponentInChildren<Text>().text);
        balance = game._money.current_balance;
        detail.AddAllBtn.onClick.Invoke();
        EngineLoop.RunFrame();
        Assert.All(servable, o => Assert.True(o.isAccepted));
        // With three servable offers, for example, the balance rises by three bonuses.
        Assert.Equal(balance + servable.Count * bay.Income_NewFlightBonus_PerFlight, game._money.current_balance);
        Assert.Contains(bay.offers, o => o.time_block == FlightSchema.TimeBlock.Night);
        Assert.All(bay.offers.Where(o => o.time_block == FlightSchema.TimeBlock.Night), o => {
            Assert.False(o.isAccepted);
            Assert.Equal(new[] { "需要至少一条升级过灯光的跑道。" }, o.errors);
        });
        // Only unlit-runway night offers are left, so the label falls to zero.
        Assert.Equal("Accept All (0)", detail.AddAllBtn.GetComponentInChildren<Text>().text);
        Assert.Equal(0, Debug.exceptionCount);
    }

    [Fact]
    public void TheScheduleShowsTheGatesAndTheirFlightsAndARowTerminatesAContract()
    {
        var game = Start.NewGame();
        var offer = game.airlines.Where(a => a.IsAvailable()).SelectMany(a => a.AvailableOffers).First(o => o.CanBeAccomodated());
        Assert.True(offer.Accept());

        // Key I, as UIKeybinding opens the schedule.
        var editor = GameObject.Find("UI").GetComponentInChildren<UIMasterScheduleEditor>(true);
        Assert.Same(editor.gameObject, GameObject.Find("UI").GetComponent<UIButtons>().flightScheduleEditor);
        editor.gameObject.SetActive(true);
        // Two frames are run so the editor can build its gate headings and rows.
        EngineLoop.RunFrames(2);
        var gate = Assert.Single(game.AircraftGate_All);
        // The heading is matched by its object name; its text starts with the gate name and then a
        // newline.
        var heading = Assert.Single(editor.gateHeadingContainer.GetComponentsInChildren<Text>().Where(t => t.name == gate.Name));
        Assert.StartsWith(gate.Name + "\n", heading.text);
        var row = Assert.Single(editor.RowContainer.GetComponentsInChildren<UIMasterScheduleRow>());
        Assert.Same(gate, row.gate);
        var block = row.transform.Find(offer.DisplayNumber);
        Assert.Equal(offer.airline_name + " " + offer.DisplayNumber, block.GetComponentInChildren<Text>().text);
        // The block's x is offset plus one units_per_interval per 15 of ArrivalTime: an
        // ArrivalTime of 90 gives offset + 6 × units_per_interval.
        Assert.Equal(row.offset + offer.ArrivalTime / 15f * row.units_per_interval, block.GetComponent<RectTransform>().anchoredPosition.x);

        // A right click on the block asks to cancel it; confirming terminates the contract.
        typeof(UIMasterScheduleRow).GetMethod("PromptCancellation", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(row, new object[] { offer });
        // PromptCancellation is non-public and is reached by reflection, as the right click would
        // call it; it must show the confirm box naming the offer.
        Assert.True(editor.Cancellation_ConfirmBox.activeSelf);
        Assert.Contains(offer.name, editor.Cancellation_Text.text);
        double balance = game._money.current_balance;
        editor.Cancellation_ConfirmBtn.onClick.Invoke();
        EngineLoop.RunFrames(2);
        Assert.False(offer.isAccepted);
        Assert.False(editor.Cancellation_ConfirmBox.activeSelf);
        // Ending a contract takes back twice the new-flight bonus it paid.
        Assert.Equal(balance - 2 * offer.airline.Income_NewFlightBonus_PerFlight, game._money.current_balance);
        Assert.Null(row.transform.Find(offer.DisplayNumber));
        // Tomorrow's flight made from the contract is kept but marked cancelled.
        Assert.True(game.flightScheduler.Tomorrow[0].Canceled);
        Assert.Equal(0, Debug.exceptionCount);
    }

    [Fact]
    public void KeyEListsTodaysFlightsWithTheirStatus()
    {
        var game = Start.NewGame();
        // The servable offers are gathered into a list first, and each Accept must succeed.
        foreach (var offer in game.airlines.Where(a => a.IsAvailable()).SelectMany(a => a.AvailableOffers).Where(o => o.CanBeAccomodated()).ToList()) {
            Assert.True(offer.Accept());
        }
        // Time runs fast until day 2 so that today's flights exist, then is slowed so their
        // statuses stay put while being read.
        GameTimer.instance.SetSpeed(200, 3);
        while (GameTimer.Day < 2) EngineLoop.RunFrame();
        GameTimer.instance.SetSpeed(1, 1);
        var today = game.flightScheduler.Today;
        Assert.NotEmpty(today);

        // Key E.
        var buttons = GameObject.Find("UI").GetComponent<UIButtons>();
        buttons.Toggle_FlightStatus();
        var board = buttons.flightStatusDialog.GetComponent<UIFlightStatus>();
        Assert.True(board.gameObject.activeSelf);
        var lines = board.EntryContainer.transform.Cast<Transform>().Select(t => t.GetComponentsInChildren<Text>().Select(x => x.text).ToArray()).ToArray();
        // Rows must follow Today's order, each with name, arrival to departure time, and status.
        Assert.Equal(today.Select(f => new[] {
            f.flightSchema.name,
            f.FormatTime(f.arrivalTime) + " - " + f.FormatTime(f.departureTime),
            f.FlightStatus() }), lines);
        // At least one flight shows one of these two status texts.
        Assert.Contains(lines, l => l[2] == "已排定" || l[2] == "在途中");

        // Shown again, the board is filled anew: a flight cancelled since shows its reason.
        buttons.Toggle_FlightStatus();
        // Cancelling, then setting the reason, gives the flight a status the board has not shown
        // yet.
        today[0].Cancel();
        today[0].reason = Flight.StatusReason.Expired;
        // The second toggle shows the board again and the frame lets it refill.
        buttons.Toggle_FlightStatus();
        EngineLoop.RunFrame();
        lines = board.EntryContainer.transform.Cast<Transform>().Select(t => t.GetComponentsInChildren<Text>().Select(x => x.text).ToArray()).ToArray();
        Assert.Equal(today.Count, lines.Length);
        // The first row must now carry the cancelled flight's new status text.
        Assert.Equal(today[0].FlightStatus(), lines[0][2]);
        Assert.StartsWith("Cancelled", lines[0][2]);
        Assert.Equal(0, Debug.exceptionCount);
    }
}
