using System.Linq;
using UnityEngine;

/// <summary>
/// The airport's passenger and airline satisfaction shown in the top bar, both 0..1. Refreshed
/// once a game minute from the passengers' own scores and the airlines' interest levels.
/// </summary>
public class AirportSatisfaction
{
    public float passengers;
    public float airlines;

    private int next_update_at = int.MinValue;

    public void Update()
    {
        if (GameTimer.Minute < next_update_at)
        {
            return;
        }
        next_update_at = GameTimer.Minute + 1;

        // The live average of the passengers in the airport; with none about, the average the
        // hourly samples give today, or else yesterday's.
        float sentiment;
        if (AgentSatisfaction.GetAggregate(out sentiment))
        {
            passengers = sentiment;
        }
        else
        {
            var report = Game.current.TodaysReportData();
            if (report.s_i == 0)
            {
                report = Game.current.GetReportData(GameTimer.Day - 1);
            }
            if (report != null && report.s_i > 0)
            {
                passengers = report.s_sentiment;
            }
        }

        // Each airline's interest is its own weighting of yesterday's report and the prices,
        // refreshed hourly.
        airlines = Game.current.airlines.Count == 0 ? 0f : Game.current.airlines.Average(e => e.interest);

        if (Game.current.txtPassengerSatisfaction != null)
        {
            Game.current.txtPassengerSatisfaction.text = passengers.ToString("P0");
        }
        if (Game.current.txtAirlineSatisfaction != null)
        {
            Game.current.txtAirlineSatisfaction.text = airlines.ToString("P0");
        }
    }
}
