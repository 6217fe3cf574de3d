/*
 * Most tests accept one airline offer through AcceptOne, then check the schedule, the balance or
 * the passengers that follow. To reach a later day or minute, they speed the clock with
 * GameTimer.SetSpeed and run frames until it gets there. AcceptOne takes the first available
 * airline with an offer the airport can accommodate, so a First failure there means no offer fits
 * the starting airport. The last two tests check the starting layout's gate door and restroom
 * fixtures.
 */
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// Airline contracts, the flight schedule, the spawner's flight checks and the passengers who come
/// for a flight, from the started default game (one runway, one small gate, desks, scanners, staff).
/// </summary>
public class FlightTests
{
    // Accepts the first offer the airport can take, as the airline detail view's accept button does.
    static FlightSchema AcceptOne(Game game)
    {
        var airline = game.airlines.First(a => a.IsAvailable() && a.AvailableOffers.Any(o => o.CanBeAccomodated()));
        // Only offers that pass CanBeAccomodated are taken, so Accept is expected to succeed.
        var offer = airline.AvailableOffers.First(o => o.CanBeAccomodated());
        Assert.True(offer.Accept());
        return offer;
    }

    [Fact]
    public void AcceptingAnOfferSchedulesTomorrowsFlightAtTheGateAndPaysTheBonus()
    {
        var game = Start.NewGame();
        double before = game._money.current_balance;

        var offer = AcceptOne(game);

        int start, end;
        FlightSchema.TimeBlockRange(offer.time_block, out start, out end);
        Assert.InRange(offer.ArrivalTime, start, end);
        // Departure is always 120 after arrival; an arrival of 600 gives 720.
        Assert.Equal(offer.ArrivalTime + 120, offer.DepartureTime);
        Assert.Same(AircraftGate.All[0], offer.gate);
        Assert.Contains(offer, offer.airline.AcceptedOffers);
        // Accepting credits the airline's per-flight bonus at once.
        Assert.Equal(before + offer.airline.Income_NewFlightBonus_PerFlight, game._money.current_balance);

        var flight = Assert.Single(game.flightScheduler.Tomorrow);
        Assert.Same(offer, flight.flightSchema);
        // The flight lands on day 2: day 2's midnight plus the offer's arrival time.
        Assert.Equal(GameTimer.MidnightForDay(2) + offer.ArrivalTime, flight.arrivalTime);
        Assert.Empty(game.flightScheduler.Today);
        // A second Accept of the same offer is refused.
        Assert.False(offer.Accept());
    }

    [Fact]
    public void TerminatingAContractChargesTwiceTheBonusAndCancelsTomorrowsFlight()
    {
        var game = Start.NewGame();
        var offer = AcceptOne(game);
        double before = game._money.current_balance;

        offer.Terminate();

        Assert.False(offer.isAccepted);
        // Terminating charges twice the bonus, so accepting and then terminating loses one bonus
        // overall.
        Assert.Equal(before - 2 * offer.airline.Income_NewFlightBonus_PerFlight, game._money.current_balance);
        var flight = game.flightScheduler.Tomorrow[0];
        Assert.True(flight.Canceled);
        Assert.Equal(Flight.StatusReason.Reneged, flight.reason);
    }

    [Fact]
    public void AtMidnightTomorrowsFlightBecomesTodaysAndPassengersArriveForIt()
    {
        var game = Start.NewGame();
        AcceptOne(game);
        var flight = game.flightScheduler.Tomorrow[0];

        GameTimer.instance.SetSpeed(200, 3);
        while (GameTimer.Day < 2) EngineLoop.RunFrame();
        // Midnight moves the flight from Tomorrow to Today and counts it in the day's report.
        Assert.Contains(flight, game.flightScheduler.Today);
        Assert.DoesNotContain(flight, game.flightScheduler.Tomorrow);
        Assert.Equal(1, game.TodaysReportData().FlightsCount);

        // Departing passengers come over the hours before departure, along the spawner's curve.
        while (flight.timeToDeparture01 < 0.2f) EngineLoop.RunFrame();
        // Once timeToDeparture01 reaches 0.2, the clock is slowed for 300 frames so spawning can
        // be seen.
        GameTimer.instance.SetSpeed(10, 3);
        EngineLoop.RunFrames(300);
        Assert.True(flight.nSpawnedDeparturePax > 0);
        Assert.Contains(game.agents, a => a is Agent.Passenger p && p.flight == flight);
        Assert.Equal(0, Debug.exceptionCount);
    }

    [Fact]
    public void AFlightTheAirportCannotReceiveIsDelayedThenCanceled()
    {
        // On day 2 the terminal's walls are still being built, so the airport cannot open.
        var game = Start.NewGame();
        AcceptOne(game);
        var flight = game.flightScheduler.Tomorrow[0];

        GameTimer.instance.SetSpeed(200, 3);
        while (GameTimer.Minute <= flight.arrivalTime + 61) EngineLoop.RunFrame();
        // The loop ran until the minute passed arrival + 61; two more frames let the cancellation
        // register.
        EngineLoop.RunFrames(2);

        Assert.False(flight.Spawned);
        Assert.True(flight.Canceled);
        Assert.True(flight.DelayedArrival);
        Assert.Equal(Flight.StatusReason.Expired, flight.reason);
        // The validator tried the flight at least once before it expired.
        Assert.True(flight.validator.attempts > 0);
        Assert.Equal(1, game.TodaysReportData().FlightsCanceled);
        Assert.Equal(1, game.TodaysReportData().FlightsDelayed);
    }

    [Fact]
    public void TheStartingGateFindsTheTerminalDoorAtItsDoorMarker()
    {
        Start.NewGame();
        var gate = AircraftGate.All[0];

        // IsFunctional(true) fills FunctionalErrors; only the door error is checked.
        gate.IsFunctional(true);

        Assert.DoesNotContain("需要通往航站楼的登机口。", gate.FunctionalErrors);
    }

    [Fact]
    public void TheStartingToiletsStandInsideTheRestroom()
    {
        var game = Start.NewGame();
        var restroom = game.Map().ZonesByType(Zone.ZoneType.Restroom)[0];

        // Without this check, an empty list of required names would make
        // ContainsAllRequiredGameObjects pass trivially.
        Assert.NotEmpty(restroom.RequiredGameObjectNames);
        Assert.True(restroom.ContainsAllRequiredGameObjects());
    }
}
