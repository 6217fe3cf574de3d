/*
 * Fills a pie chart with today's departing-passenger outcomes each time it is enabled and
 * refreshes it every frame.
 */
using UnityEngine;

public class UI_Reports_PassengerOutcomes : MonoBehaviour
{

    protected WMG_Pie_Graph _pieGraph;
    
    void Start()
    {

    }

    /// <summary>
    /// Finds and initialises the child graph on first use only.
    /// </summary>
    WMG_Pie_Graph pieGraph()
    {
        if(_pieGraph == null)
        {
            _pieGraph = GetComponentInChildren<WMG_Pie_Graph>();
            _pieGraph.Init();
        }
        return _pieGraph;
    }

    void OnEnable()
    {
        int scheduled_departures = Game.current.TodaysReportData().ScheduledPassengers_Departures;

        pieGraph().sliceLabels.Clear();
		if(scheduled_departures == 0)
		{
			// Zero is replaced by 1 so the first slice stays non-negative and carries a
			// placeholder label.
			scheduled_departures = 1;
			pieGraph().sliceLabels.Add("NO DEPARTURES SCHEDULED");
		}
		else
		{
			pieGraph().sliceLabels.Add ("启程旅客 - 预期航班");
		}
        pieGraph().sliceLabels.Add("启程旅客 - 错过航班");
        pieGraph().sliceLabels.Add("启程旅客 - 登上航班");

        pieGraph().sliceValues.Clear();
        // The first slice is the remainder: 100 scheduled, 10 missed and 70 boarded leave 20.
        pieGraph().sliceValues.Add(scheduled_departures - Game.current.TodaysReportData().MissedFlight - Game.current.TodaysReportData().BoardedFlight);
        pieGraph().sliceValues.Add(Game.current.TodaysReportData().MissedFlight);
        pieGraph().sliceValues.Add(Game.current.TodaysReportData().BoardedFlight);

		pieGraph().sliceColors.Clear();
		pieGraph().sliceColors.Add(Color.blue);
        pieGraph().sliceColors.Add(Color.red);
		pieGraph().sliceColors.Add(Color.green);
    }

    void Update()
    {
        pieGraph().Refresh();
    }
}
