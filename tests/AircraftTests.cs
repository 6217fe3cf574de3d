using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// Flight operations and the passengers of a flight in the started default game, its terminal
/// built with the settings' instant build as a player may: the airport opens, desk staff reach
/// their desks, and a flight lands, docks, deplanes and boards.
/// </summary>
public class AircraftTests
{
    static bool RunUntil(Func<bool> done, int maxFrames)
    {
        for (int i = 0; i < maxFrames && !done(); i++) EngineLoop.RunFrame();
        return done();
    }

    // The default game with its starting terminal finished by instant build.
    static Game BuiltGame()
    {
        var game = Start.NewGame();
        game.globalGameSettings.InstantBuild.isOn = true;
        game.timer.SetSpeed(10, 3);
        Assert.True(RunUntil(() => game.ConstructionProjects.Count == 0, 3000));
        return game;
    }

    [Fact]
    public void TheInstantlyBuiltTerminalKeepsItsRestroomWallsAndOpens()
    {
        var game = BuiltGame();
        var map = game.Map();
        List<string> errors = null;
        Assert.True(RunUntil(() => map.CanBeOpened(ref errors) && AircraftGate.All[0].IsFunctional(true), 600));

        // The restroom's dividing wall is drawn over the hall's pending floor: it stays.
        for (int y = 35; y <= 38; y++) Assert.NotNull(map.layers[GameMapLayer.WALLS].GetTileAt(38, y));
        Assert.All(map.ZonesByType(Zone.ZoneType.Restroom), z => Assert.True(z.sector.isFullyEnclosed));
        // The security floor is drawn over the foundation's pending wall: it replaces it.
        for (int y = 31; y <= 34; y++) Assert.True(map.IsWalkable(30, y));
        Assert.True(Runway.All[0].IsFunctional(true));
        Assert.Equal(0, Debug.exceptionCount);
    }

    [Fact]
    public void DeskStaffWalkToTheirDesksAndAreReady()
    {
        var game = BuiltGame();
        var desks = game.staff.OfType<Agent.Staff>().Where(s => s.rank != null).Select(s => s.rank.smartObject).Distinct().ToList();

        Assert.True(RunUntil(() => desks.All(d => d.readyStaff.Count > 0), 600));
        Assert.Contains(desks, d => d is TicketingDesk);
        Assert.Contains(desks, d => d is GateAgentDesk);
        Assert.All(game.staff.OfType<Agent.Staff>().Where(s => s.rank != null), s => Assert.Equal(Agent.BaseAgent.State.Work, s.fsm.State));
    }

    [Fact]
    public void AFlightLandsDocksDeplanesBoardsAndTakesOffPayingItsFees()
    {
        // The offer is taken at the start, before the day's offers can change; a night flight
        // would also need runway lights.
        var game = Start.NewGame();
        Func<FlightSchema, bool> fits = o => o.CanBeAccomodated() && o.time_block != FlightSchema.TimeBlock.Night;
        Assert.True(game.airlines.First(a => a.IsAvailable() && a.AvailableOffers.Any(fits)).AvailableOffers.First(fits).Accept());
        var flight = game.flightScheduler.Tomorrow[0];
        game.globalGameSettings.InstantBuild.isOn = true;
        game.timer.SetSpeed(10, 3);
        Assert.True(RunUntil(() => game.ConstructionProjects.Count == 0, 3000));
        game.timer.SetSpeed(200, 3);
        Assert.True(RunUntil(() => GameTimer.Day >= 2, 3000));

        // Departing passengers come over the hours before departure, not all at midnight.
        game.timer.SetSpeed(30, 3);
        Assert.Equal(0, flight.nSpawnedDeparturePax);
        Assert.True(RunUntil(() => flight.Spawned, 4000));
        Assert.False(flight.Canceled);
        double beforeLanding = game._money.current_balance;
        Assert.True(RunUntil(() => flight.Landed, 600));
        Assert.True(game._money.current_balance > beforeLanding);

        var aircraft = flight.aircraft;
        Assert.True(RunUntil(() => flight.Docked && aircraft.Deplaned, 1500));
        Assert.Same(aircraft, flight.gate.dockedBy);
        Assert.True(RunUntil(() => game.TodaysReportData().BoardedFlight > 0, 1500));
        // The reports panel's passenger chart shows them boarded, out of the flight's scheduled passengers.
        var reports = GameObject.Find("UI").GetComponentInChildren<UIModal_Reports>(true);
        reports.ShowModal();
        reports.transform.Find("Passenger Outcomes").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        var outcomes = reports.GetComponentInChildren<UI_Reports_PassengerOutcomes>().GetComponentInChildren<WMG_Pie_Graph>();
        Assert.Equal(game.TodaysReportData().BoardedFlight, outcomes.sliceValues[2]);
        Assert.Equal(flight.nDeparting, outcomes.sliceValues.Sum());
        Assert.True(flight.nDepartingScanned > 0);
        Assert.True(aircraft.Refueled && aircraft.BaggageUnloaded);

        double before = 0;
        Assert.True(RunUntil(() => { if (flight.Departed) return true; before = game._money.current_balance; return false; }, 12000));
        Assert.Equal(before + UIPricing.RunwayUsageFee, game._money.current_balance);
        Assert.False(flight.Canceled);
        Assert.Equal(0, Debug.exceptionCount);
    }
}
