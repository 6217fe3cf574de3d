using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>The charts of the reports panel, from the started default game.</summary>
public class ReportTests
{
    [Fact]
    public void TheReportChartsShowTheDaysCashFlowAndPassengerOutcomes()
    {
        var game = Start.NewGame();
        var offer = game.airlines.Where(a => a.IsAvailable()).SelectMany(a => a.AvailableOffers).First(o => o.CanBeAccomodated());
        // Accepted, terminated and accepted again on day 1: the first day-2 flight is cancelled
        // before that day begins.
        Assert.True(offer.Accept());
        offer.Terminate();
        Assert.True(offer.Accept());
        var timer = GameTimer.instance;
        timer.totalGameSeconds = timer.next_hourly_update - 1;
        EngineLoop.RunFrames(2);

        var reports = GameObject.Find("UI").GetComponentInChildren<UIModal_Reports>(true);
        reports.ShowModal();
        EngineLoop.RunFrame();
        reports.transform.Find("Cash Flow").GetComponent<Button>().onClick.Invoke();
        var cashflow = reports.GetComponentInChildren<UI_Reports_Cashflow>().GetComponentsInChildren<WMG_Pie_Graph>();
        var changes = game.TodaysReportData().CashChanges;
        Assert.Equal(changes.Where(c => c.Value >= 0).Select(c => c.Key), cashflow[0].sliceLabels);
        Assert.Equal(changes.Where(c => c.Value >= 0).Select(c => (float)c.Value), cashflow[0].sliceValues);
        Assert.Equal(changes.Where(c => c.Value < 0).Select(c => c.Key), cashflow[1].sliceLabels);
        Assert.Equal(changes.Where(c => c.Value < 0).Select(c => (float)c.Value), cashflow[1].sliceValues);
        Assert.Contains(offer.airline.name + "飞行验收加成", cashflow[0].sliceLabels);
        Assert.Contains("工作人员工资", cashflow[1].sliceLabels);

        // On day 2 the flight's passengers are scheduled, the cancelled one's not; the terminal is
        // not finished, so the flight is cancelled and passengers who came for it miss it.
        timer.SetSpeed(200, 3);
        while (GameTimer.Day < 2) EngineLoop.RunFrame();
        var flight = Assert.Single(game.flightScheduler.Today, f => !f.Canceled);
        Assert.Equal(2, game.flightScheduler.Today.Count);
        var report = game.TodaysReportData();
        Assert.Equal(flight.nDeparting, report.ScheduledPassengers_Departures);
        for (int i = 0; i < 3000 && !(flight.Canceled && report.MissedFlight > 0); i++) EngineLoop.RunFrame();
        Assert.True(report.MissedFlight > 0);

        reports.ShowModal();
        EngineLoop.RunFrame();
        reports.transform.Find("Passenger Outcomes").GetComponent<Button>().onClick.Invoke();
        var outcomes = reports.GetComponentInChildren<UI_Reports_PassengerOutcomes>().GetComponentInChildren<WMG_Pie_Graph>();
        Assert.Equal(new[] { "启程旅客 - 预期航班", "启程旅客 - 错过航班", "启程旅客 - 登上航班" }, outcomes.sliceLabels);
        Assert.Equal(new float[] { flight.nDeparting - report.MissedFlight - report.BoardedFlight, report.MissedFlight, report.BoardedFlight }, outcomes.sliceValues);
        Assert.True(outcomes.sliceValues[0] >= 0);
        Assert.Equal(0, Debug.exceptionCount);
    }
}
