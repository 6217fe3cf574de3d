/*
 * Describes a recurring flight offered by an airline: aircraft type, time block, arrival and
 * departure as minutes of the day, and a gate. Accept checks CanBeAccomodated, picks a time slot
 * and a gate, adds a concrete Flight for tomorrow (also for today in editor or debug builds) and
 * pays a bonus. Terminate, OnGateDestroyed and UpdateTomorrowsFlightTimes keep the scheduled
 * Flights that point at this schema in line with it. Only the marked fields are saved; after
 * loading, OnDeserialization restores the airline and queues the restore of the aircraft and gate.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json;
using System.Linq;
using System.Runtime.Serialization;

/// <summary>
/// OptIn saves only the [JsonProperty] members. IsReference keeps a single instance shared by every
/// Flight that points at this schema.
/// </summary>
[JsonObject(MemberSerialization.OptIn, IsReference = true)]
public class FlightSchema
{
	public enum TimeBlock
	{
		Morning,
		Afternoon,
		Night
	}
	
	[JsonProperty]
	public AircraftGate gate = null;
	
	/// <summary>
	/// Not saved; CanBeAccomodated clears and refills it on each call.
	/// </summary>
	public List<string> errors = new List<string>();

	[JsonProperty]
	public string airline_name;

	[NonSerialized]
	public Airline airline;
	[JsonProperty]
	public string aircraft_name;
	
	/// <summary>
	/// Not saved; it is rebuilt from aircraft_name after loading.
	/// </summary>
	public Agent.Aircraft aircraft_type;
	[JsonProperty]
	public FlightSchema.TimeBlock time_block;
	[JsonProperty]
	public string DisplayNumber;
	[JsonProperty]
	public bool isAccepted;
	/// <summary>
	/// Minute of the day. The formatted properties pass this value times 60 to the formatter, and
	/// Concretize adds it to a day's midnight.
	/// </summary>
	[JsonProperty]
	public int ArrivalTime;
	[JsonProperty]
	public int DepartureTime;
	
	[JsonConstructor]
	public FlightSchema() { }

	public FlightSchema(Airline airline)
	{
		// The int Range excludes its upper bound, so the number is 1 to 9998; Range(0,3) below
		// picks one of the three time blocks.
		DisplayNumber = UnityEngine.Random.Range(1, 9999).ToString();
		this.airline = airline;
		airline_name = airline.name;
		aircraft_type = airline.RandomWeightedAircraft.GetComponent<Agent.Aircraft>();
		aircraft_name = aircraft_type.name;
		time_block = (TimeBlock)UnityEngine.Random.Range(0, 3);
	}
	
	public Sprite Sprite
	{
		get
		{
			// The sprite key pads the set index to two digits, so an index of 3 becomes "03".
			return SpriteManager.Get("S" + aircraft_type.SpriteNamePrefix + "_" + airline.SpriteSetIndex.ToString("D2"));
		}
	}

	public string FormattedArrivalTime { get { return GameTimer.FormattedGameTimeOfDay(ArrivalTime * 60); }}
	public string FormattedDepartureTime { get { return GameTimer.FormattedGameTimeOfDay(DepartureTime * 60); }}
	public string name { get { return airline.name + " " + DisplayNumber; }}
	
	public static bool ValidateArrivalTime(FlightSchema.TimeBlock block, int mod)
	{
		int min, max;
		FlightSchema.TimeBlockRange(block, out min, out max);
		// Both bounds are inclusive, so minute 720 is valid for both Morning and Afternoon.
		return (mod >= min && mod <= max);
	}
	
	public static void TimeBlockRange(FlightSchema.TimeBlock block, out int min, out int max)
	{
		switch (block)
		{
		case FlightSchema.TimeBlock.Morning:
			min = 240;
			max = 720;
			break;
		case FlightSchema.TimeBlock.Afternoon:
			min = 720;
			max = 1080;
			break;
		// The default branch covers Night and any other value: 1080 to 1320.
		default:
			min = 1080;
			max = 1320;
			break;
		}
	}
	
	[OnDeserialized]
	internal void OnDeserialization(System.Runtime.Serialization.StreamingContext context)
	{
		// Falls back to looking up the airline by its saved name, and to the first airline if no
		// name was saved.
		if (airline == null)
		{
			if (airline_name != null)
				airline = Airline.Find(airline_name);
			else
				airline = Game.current.airlines[0];
		}
		
		airline_name = airline.name;

		// Runs later as a post-configure hook. It restores the aircraft type, gives an accepted
		// schema with no gate a random gate that is big enough, and pushes the gate onto matching
		// flights.
		GameSerializer.postConfigureHooks.Add(delegate {
			aircraft_type = airline.GetAircraftResource(aircraft_name);
			if (isAccepted && gate == null)
			{
				List<AircraftGate> sized = Game.current.AircraftGate_All.FindAll(e => e.IsBigEnough(aircraft_type)).ToList();
				if (sized.Count > 0)
					gate = sized[UnityEngine.Random.Range(0, sized.Count)];
			}
			if (isAccepted && gate != null)
			{
				foreach (Flight e in Game.current.flightScheduler.Today)
				{
					// Today's flights that have spawned, or are due to spawn their aircraft, keep
					// their current gate.
					if (e.flightSchema == this && !e.Spawned && !e.bTimeToSpawnAircraft)
						e.gate = gate;
				}
				
				
				foreach (Flight e in Game.current.flightScheduler.Tomorrow)
				{
					if (e.flightSchema == this)
						e.gate = gate;
				}
			}
		});
	}

	// Methods --------------------------------------
	
	public bool Accept()
	{
		// Refuses to accept twice and refuses when any requirement check fails.
		if (isAccepted || !CanBeAccomodated())
			return false;

		isAccepted = true;
		
		ArrivalTime = Game.current.flightScheduler.FindOptimalScheduleSlot(this);
		// Departure is always fixed at 120 minutes after arrival.
		DepartureTime = ArrivalTime + 120;
		
		List<AircraftGate> sized = Game.current.AircraftGate_All.FindAll(e => e.IsBigEnough(aircraft_type)).ToList();
		gate = sized[UnityEngine.Random.Range(0, sized.Count)];
		
		Game.current.flightScheduler.Tomorrow.Add(Concretize(GameTimer.MidnightForDay(GameTimer.Day + 1)));
		if (Application.isEditor || Debug.isDebugBuild)
		{
			// Today's flight is only added when arrival is more than 120 minutes away; for
			// example, at minute 600 an arrival at 800 qualifies because 600 < 680.
			if (GameTimer.MinuteOfDay < ArrivalTime - 120)
			{
				Game.current.flightScheduler.Today.Add(Concretize(GameTimer.MidnightForDay(GameTimer.Day)));
				Game.current.TodaysReportData().FlightsCount++;
			}
		}
		Game.current._money.ChangeBalance(airline.Income_NewFlightBonus_PerFlight, airline.name + "飞行验收加成");
		return true;
	}
	
	public void Terminate()
	{
		isAccepted = false;
		// The penalty is twice the acceptance bonus, taken as a negative change.
		Game.current._money.ChangeBalance(airline.Income_NewFlightBonus_PerFlight * -2d, "Terminated " + name);
		
		foreach (Flight flight in Game.current.flightScheduler.Tomorrow)
		{
			if (flight.flightSchema == this)
			{
				flight.Cancel();
				flight.reason = Flight.StatusReason.Reneged;
				// Cancels only the first of tomorrow's flights that matches this schema.
				break;
			}
		}
	}
	
	public void OnGateDestroyed()
	{
		gate = null;
		// Takes the first big-enough gate in AircraftGate.All order, not a random one as Accept
		// does.
		foreach (AircraftGate e in AircraftGate.All)
		{
			if (e.IsBigEnough(aircraft_type))
			{
				gate = e;
				break;
			}
		}
		
		// With no usable gate left, the first matching flight today is cancelled and the schema is
		// terminated for tomorrow.
		if (gate == null)
		{
			foreach (Flight flight in Game.current.flightScheduler.Today)
			{
				if (flight.flightSchema == this)
				{
					flight.Cancel();
					flight.reason = Flight.StatusReason.Reneged;
					break;
				}
			}
			Terminate(); // for tomorrow
			return;
		}
		
		// Reassigns the gate on this schema's flights in both lists.
		foreach (Flight flight in Game.current.flightScheduler.Today)
			if (flight.flightSchema == this)
				flight.gate = gate;
		foreach (Flight flight in Game.current.flightScheduler.Tomorrow)
			if (flight.flightSchema == this)
				flight.gate = gate;
	}
	
	public void UpdateTomorrowsFlightTimes()
	{
		foreach (Flight flight in Game.current.flightScheduler.Tomorrow)
		{
			if (flight.flightSchema == this)
			{
				// Rebuilds tomorrow's absolute times from the current ArrivalTime and
				// DepartureTime and reapplies the gate.
				flight.arrivalTime = GameTimer.MidnightForDay(GameTimer.Day + 1) + ArrivalTime;
				flight.departureTime = GameTimer.MidnightForDay(GameTimer.Day + 1) + DepartureTime;
				flight.gate = gate;
			}
		}
	}
	
	public bool ContainsTime(int t)
	{
		// Both ends are inclusive.
		return (ArrivalTime <= t && t <= DepartureTime);
	}

	public bool CanBeAccomodated()
	{
		errors.Clear();

		bool found = false;
		foreach (Runway r in Runway.All)
		{
			if (r.IsSizeBigEnough(aircraft_type.MinRunwaySize))
			{
				found = true;
				break;
			}
		}
		if (!found)
			errors.Add("需要更大跑道。");
		
		found = false;
		foreach (AircraftGate e in AircraftGate.All)
		{
			if (e.IsBigEnough(aircraft_type))
			{
				found = true;
				break;
			}
		}
		if (!found)
			errors.Add("需要更大闸门。");

		found = false;
		foreach (PlaceableObject e in UnityEngine.Object.FindObjectsOfType<PlaceableObject>())
		{
			if (e.name == "ATC塔楼")
			{
				found = true;
				break;
			}
		}
		// Without a tower, accepted offers are summed across airlines, and the error is added once
		// the total reaches 10.
		if (!found)
		{
			int i = 0;
			foreach (Airline e in Game.current.airlines)
			{
				i += e.nAcceptedOffers;
				if (i >= 10)
				{
					errors.Add("你必须建造ATC塔楼来调节每天超过10艘飞机的航班。");
					break;
				}
			}
		}
		
		// Night flights need at least one runway with lights enabled.
		if (time_block == FlightSchema.TimeBlock.Night)
		{
			found = false;
			foreach (Runway r in Runway.All)
			{
				if (r.lightsEnabled)
				{
					found = true;
				}
			}
			if (!found)
			{
				errors.Add("需要至少一条升级过灯光的跑道。");
			}
		}

		return (errors.Count == 0);
	}

	public Flight Concretize(int midnight)
	{
		// Absolute times are the given midnight plus the minute-of-day offsets.
		return new Flight(aircraft_type, airline, midnight + ArrivalTime, midnight + DepartureTime, this);
	}
}
