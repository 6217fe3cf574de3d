using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class GameplayTests
{
    static void Click(Button button)
    {
        button.onClick.Invoke();
    }

    /// <summary>A departing passenger dropped off at the curb, configured as an arriving car does it.</summary>
    static Agent.Passenger DropOffPassenger(Game game)
    {
        var airline = game.airlines[0];
        airline.IsAvailable();
        var flight = airline.offers[0].Concretize(GameTimer.MidnightForDay(GameTimer.Day + 1));
        var curb = game.Map().ZonesByType(Zone.ZoneType.Dropoffs)[0].coordinates[0];
        return ObjectPool.current.Fetch<Agent.Passenger>("Staff/Passenger", true, agent => {
            agent.transform.position = curb;
            agent.flight = flight;
            agent.isArrival = false;
            agent.initialState = Agent.BaseAgent.State.CheckNeeds;
            agent.AddCarryOn();
            flight.ConfigureDepartingPassenger(agent);
            agent.needs.AddDefault();
            agent.needs.Add<Needs.LifecycleDeparture>();
            agent.needs.Add<Needs.Information>();
        }).GetComponent<Agent.Passenger>();
    }

    [Fact]
    public void AGameDayTurnsTheWindAndTheSatisfactionFigures()
    {
        var game = Start.NewGame();
        DropOffPassenger(game);
        Vector2 startWind = Wind.vector, startTarget = game.wind.target;
        float startInterest = game.airlines[0].interest;

        // Run the clock through the day at 200 game seconds a frame, up to midnight.
        game.timer.SetSpeed(200, 3);
        while (GameTimer.Day < 2) EngineLoop.RunFrame();

        // Midnight picked a new target, and over the next 50 minutes the wind blows toward it.
        Vector2 target = game.wind.target, atMidnight = Wind.vector;
        Assert.NotEqual(startTarget, target);
        EngineLoop.RunFrames(15);
        Assert.Equal(target, game.wind.target);
        Assert.True((Wind.vector - target).magnitude < (atMidnight - target).magnitude);
        Assert.NotEqual(startWind, Wind.vector);

        // The passenger's hourly samples went into day 1's report; at midnight the airlines weighed it.
        var day1 = game.GetReportData(1);
        Assert.True(day1.s_i >= 15);
        Assert.NotEqual(startInterest, game.airlines[0].interest);
        float live;
        Assert.True(AgentSatisfaction.GetAggregate(out live));
        // The figure is refreshed once a game minute, so it may lag the live average a little.
        Assert.True(Mathf.Abs(game.satisfaction.passengers - live) < 0.05f);
        Assert.Equal(game.satisfaction.passengers.ToString("P0"), game.txtPassengerSatisfaction.text);
        Assert.Equal(game.airlines.Average(a => a.interest).ToString("P0"), game.txtAirlineSatisfaction.text);
    }

    /// <summary>The inspector's Upgrade button opens the runway's dialog; its ILS button puts an ILS in hand for that runway.</summary>
    static RunwayUpgrade IlsInHand(Game game, Runway runway, out Button button)
    {
        runway.Upgrade();
        EngineLoop.RunFrames(1);
        button = game.ui.transform.parent.GetComponent<UIButtons>().rwyupgradesModal._buttons.Single(b => b.name == "跑道ILS");
        Assert.True(button.interactable);
        Click(button);
        return Object.FindObjectsOfType<RunwayUpgrade>().Single();
    }

    [Fact]
    public void AnIlsPlacedFromTheRunwaysUpgradeDialogGivesTheRunwayIls()
    {
        var game = Start.NewGame();
        var runway = game.Runways_All.Single();
        Assert.False(runway.hasILS);
        int exceptions = Debug.exceptionCount;
        Button button;
        var upgrade = IlsInHand(game, runway, out button);
        Assert.Same(runway, upgrade.runway);

        // The player clicks a spot a few rows below the runway, off its approach band; building finishes it.
        var po = upgrade.GetComponent<PlaceableObject>();
        Rect r = runway.GetRect();
        upgrade.transform.position = new Vector3(r.xMin + 5, r.yMin - 5);
        Assert.True(po.ValidatePlacement());
        upgrade.GetComponent<Prefab>().commitable = true;
        po.OnValidPlacement(false);
        po.SetConstructionState(PlaceableObject.ConstructionState.Finished);

        Assert.True(runway.hasILS);
        Assert.Contains(upgrade, runway.upgrades);
        // An ILS is unique: the dialog no longer offers it for this runway.
        game.ui.transform.parent.GetComponent<UIButtons>().rwyupgradesModal.ShowModal(runway);
        Assert.False(button.interactable);
        Assert.Equal(exceptions, Debug.exceptionCount);
    }

    [Fact]
    public void AnIlsMustStandNearTheRunwayButOffItsApproach()
    {
        var game = Start.NewGame();
        var runway = game.Runways_All.Single();
        Button button;
        var po = IlsInHand(game, runway, out button).GetComponent<PlaceableObject>();
        Rect r = runway.GetRect();

        // In line with the runway, just past its end: aircraft descend through there.
        po.transform.position = new Vector3(r.xMin - 8, r.yMin + 2);
        Assert.False(po.ValidatePlacement());
        Assert.Contains("阻挡跑道下降路径。", po.Errors);
        Assert.DoesNotContain("必须更接近跑道。", po.Errors);

        // Twenty rows below it: out of the ILS's ten tiles.
        po.transform.position = new Vector3(r.xMin + 5, r.yMin - 22);
        Assert.False(po.ValidatePlacement());
        Assert.Contains("必须更接近跑道。", po.Errors);
        Assert.DoesNotContain("阻挡跑道下降路径。", po.Errors);
    }

    [Fact]
    public void HangarBuysAndSellsAVehicleThroughItsMenu()
    {
        var game = Start.NewGame();
        var hangar = Util.AddObjectProcedurally("Placeable/Hangar", new Vector3(120, 20), PlaceableObject.Orientation.Front).GetComponent<Hangar>();
        Assert.Contains(hangar, ObjectCache.instance.hangars);
        int exceptions = Debug.exceptionCount;

        var menu = game.ui.transform.parent.GetComponentInChildren<HangarMenu>(true);
        menu.ShowDialog(hangar);
        Assert.True(menu.gameObject.activeSelf);
        var row = menu.slots.transform.GetChild(0);
        Click(row.GetComponentInChildren<Button>());
        Assert.True(menu.submenu.activeSelf);

        double balance = game._money.current_balance;
        Click(menu.submenuButtons.GetComponentsInChildren<Button>().First(b => b.GetComponentInChildren<Text>().text == "行李运送车"));
        Assert.True(hangar.IsSlotFilled(0));
        Assert.True(hangar.HasLuggageCar());
        Assert.Equal(balance - 8000, game._money.current_balance);
        Assert.Equal("行李运送车", row.GetComponentsInChildren<Text>()[1].text);
        Assert.False(menu.submenu.activeSelf);
        EngineLoop.RunFrames(90);
        Assert.True(hangar.CanRemoveSlot(0));

        Click(row.GetComponentInChildren<Button>());
        Assert.False(hangar.IsSlotFilled(0));
        Assert.False(hangar.HasLuggageCar());
        Assert.Equal(balance - 8000 + 2000, game._money.current_balance);
        Assert.Equal("Add", row.GetComponentsInChildren<Text>()[2].text);
        Assert.Equal(exceptions, Debug.exceptionCount);
    }

    [Fact]
    public void AHangarWorksOnlyWithItsDoorOnARoad()
    {
        Start.NewGame();
        // The starting taxiway runs along rows 90 to 99; a hangar facing front has its door on its lower edge.
        var onTaxiway = Util.AddObjectProcedurally("Placeable/Hangar", new Vector3(90, 100), PlaceableObject.Orientation.Front).GetComponent<Hangar>();
        var onGrass = Util.AddObjectProcedurally("Placeable/Hangar", new Vector3(120, 40), PlaceableObject.Orientation.Front).GetComponent<Hangar>();

        Assert.NotEmpty(onTaxiway.AdjacentRoadnodes());
        Assert.True(onTaxiway.IsFunctional(true));
        Assert.False(onGrass.IsFunctional(true));
        Assert.Equal(new[] { "必须面对滑行道或道路放置。" }, onGrass.FunctionalErrors);
    }
}
