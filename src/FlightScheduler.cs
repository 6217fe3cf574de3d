/*
 * Holds flight lists for yesterday, today and tomorrow, and rotates them each time
 * `GenerateFlights` runs. On each run, tomorrow is rebuilt from every airline's accepted schemas.
 * Two heuristics pick a time for a schema: one finds the 15-minute slot with the fewest
 * overlapping flights, the other finds the arrival minute farthest from existing arrivals.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using Newtonsoft.Json;

[System.Serializable]
public class FlightScheduler {
	public List<Flight> Yesterday = new List<Flight>();
    public List<Flight> Today = new List<Flight>();
    public List<Flight> Tomorrow = new List<Flight>();

    /// <summary>
    /// Scratch table, cleared at the start of every `FindOptimalScheduleSlot` call. It maps a slot
    /// start minute to the count of schemas covering it.
    /// </summary>
    private Dictionary<int, int> Buckets = new Dictionary<int, int>();//<start time of schema, bucket>

	// Might need FlightSchema to build these w/ sibling flights
	[JsonIgnore]
	public List<FlightSchema> MasterFlightSchedule
	{
		get
		{
			// A new list is built on every access. Callers can remove entries from it without
			// touching any airline's own list.
			List<FlightSchema> masterSchedule = new List<FlightSchema>();
			foreach (Airline airline in Game.current.airlines)
			{
				masterSchedule.AddRange(airline.AcceptedOffers);
			}
			return masterSchedule;
		}
	}

    public string Inspect(GameObject tab)
    {
        string result = "<color=blue>航班时间表</color>:<b>" + Today.Count + "待定</b>\n";
        foreach (Flight flight in Today)
        {
            result = result + " -" + flight.ToString() + "\n";
        }
        return result;
    }

    public void GenerateFlights()
    {
        int tomorrowMidnight = GameTimer.midnight_Minute + 1440;
        int tomorrowDay = tomorrowMidnight / 1440 + 1;

        // Shifts the lists by one day, then adds today's flight count and the departing passengers
        // of non-cancelled flights to the report.
        Yesterday = Today;
        Today = Tomorrow;
        Tomorrow = new List<Flight>();

        Game.current.TodaysReportData().FlightsCount += Today.Count;
        Game.current.TodaysReportData().ScheduledPassengers_Departures += Today.Where(e => !e.Canceled).Sum(e => e.nDeparting);

        foreach (FlightSchema schema in MasterFlightSchedule)
        {
            // Each schema is turned into a concrete flight anchored at tomorrow's midnight.
            Tomorrow.Add(schema.Concretize(tomorrowMidnight));
        }

        Debug.Log("<b>On midnight day " + GameTimer.Day + ", generating flights for day " + tomorrowDay + "(至少提前24小时)</b>\n昨天:" + Yesterday.Count + "今天：" + Today.Count + "明天：" + Tomorrow.Count);
    }

    public int FindOptimalScheduleSlot(FlightSchema schema)
    {
        this.Buckets.Clear();
        List<FlightSchema> masterSchedule = this.MasterFlightSchedule;
        // The schema being placed is left out, so it does not count against its own slot.
        masterSchedule.Remove(schema);

        int start, end;
        FlightSchema.TimeBlockRange(schema.time_block, out start, out end);
        
        // Roughly generate flight overlap buckets
        for (int i = start; i <= end; i += 15)
        {
            foreach (FlightSchema flight in masterSchedule)
            {
                if (flight.ContainsTime(i))
                {
                    if (this.Buckets.ContainsKey(i) == false)
                    {
                        this.Buckets.Add(i, 0);
                    }
                    
                    // Each 15-minute point in the time block counts the other schemas active at
                    // that minute.
                    ++this.Buckets[i];
                }   
            }
        }
        
        Dictionary<int, int> flightsOnSchedule = new Dictionary<int, int>();
        for (int i = start; i <= end; i += 15)
        {
            if (flightsOnSchedule.ContainsKey(i) == false)
            {
                flightsOnSchedule.Add(i, 0);
            }
            
            for (int j = i; j <= end; j += 15)
            {   
                if (this.Buckets.ContainsKey(j))
                {
                    // Only add flights scheduled from i .. j
                    flightsOnSchedule[i] += this.Buckets[j];
                }
            }   
        }
        
		int resultKey = -1;
		int minValue = -1;
        foreach (int key in flightsOnSchedule.Keys)
        {
			// Keeps the first smallest sum found; ties do not replace it. Returns -1 only when the
			// block has no slots, that is when start is greater than end.
			if (resultKey == -1 || flightsOnSchedule[key] < minValue)
			{
				resultKey = key;
				minValue = flightsOnSchedule[key];
			}
        }

        return resultKey;
    }

    public int MaximizeArrivalPadding(FlightSchema schema)
    {
        List<FlightSchema> masterSchedule = this.MasterFlightSchedule;

        masterSchedule.Remove(schema); // Don't consider his own time, giving advantage

        // Sorted existing arrival minutes, excluding the schema being placed.
        List<int> arrivals = masterSchedule.Select(e => e.ArrivalTime).ToList(); // Existing arrival times
        arrivals.Sort();

        // Determine time block for proposed FlightSchema()
        int startTime, endTime;
        FlightSchema.TimeBlockRange(schema.time_block, out startTime, out endTime);

        // Determine Least congested Arrival Time
        int minutesIncrement = schema.airline.resolutionMinutes;
        int result = 0;
        
        int n = arrivals.Count;
        // Number of candidate arrival times, inclusive. Example: a block of 0..120 with 30-minute
        // steps gives 5.
        int m = ((endTime - startTime) / minutesIncrement) + 1;

        
        // # of minutes in proposedArrival -> Congestion
        float[,] arrivalMatrix;
        
        // Incase we have no flights
        if (n == 0)
        {
            // With no other arrivals, the start of the block is chosen.
            return startTime;
        }

        // Create our Arrival x Non-Arrival matrix: <pphr, flights>
        arrivalMatrix = new float[m, n];

        // Initialize Min
        float resultMinCongested = float.PositiveInfinity;

        string resultString = string.Empty;

        for (int i = 0; i < m; ++i)
        {
            int proposedArrival = startTime + (i * minutesIncrement);
            float totalCongestAtPosition = 0.0f;

            // Debug
            resultString = resultString + i + ":\t";

            for (int j = 0; j < n; ++j)
            {
                float fraction = (float)Mathf.Abs(arrivals[j] - proposedArrival) / minutesIncrement;
                fraction = Mathf.Min(fraction / m, 1.0f);

                // Congestion from one existing arrival: the distance in steps is divided by m and
                // capped at 1, then (1 - fraction)^m is taken. Example: m = 5, step 30, a gap of
                // 60 minutes gives 2 / 5 = 0.4, and 0.6^5 ≈ 0.078. A gap of 0 gives 1.
                arrivalMatrix[i, j] = Mathf.Pow(1.0f - fraction, m);
                
                totalCongestAtPosition += arrivalMatrix[i, j];

                // Debug
                resultString = resultString + arrivalMatrix[i, j] + ((j != n - 1) ? " + " : " ");
            }

            // Debug
            resultString += "=" + totalCongestAtPosition + "\n";

            // A strict comparison, so the earliest candidate wins a tie.
            if (totalCongestAtPosition < resultMinCongested)
            {
                resultMinCongested = totalCongestAtPosition;
                result = proposedArrival;
            }
        }
        
        return result;
    }
}
