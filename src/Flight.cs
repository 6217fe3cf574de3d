/*
 * Models one scheduled flight, from its schedule through arrival, turnaround and departure to
 * cancellation. Its lifecycle is kept as OR-combined bits in `status`, and most boolean properties
 * read or set those bits. The flight spawns its aircraft and bags from pooled objects, hands bags
 * to passengers as each one is configured, and charges runway and terminal fees on landing and
 * departure. Gate and runway reservations are released together through `ReleaseAll`. After JSON
 * loading, `airline` is restored from `flightSchema`.
 */
using UnityEngine;
using System.Collections.Generic;
using Agent;
using Newtonsoft.Json;
using System;
using System.Runtime.Serialization;

/// <summary>
/// Reference handling keeps shared objects such as the aircraft, gate and schema as one instance
/// each when they are serialized.
/// </summary>
[JsonObject(IsReference = true)]//JsonObject needed to escape recursion errors with JSON
public class Flight
{
    // Static Variables
    public static int PaxSpawnDuration = 5 * 60;
    /// <summary>
    /// Fraction of passengers that have checked bags. With 10 passengers, Mathf.Round(0.3 * 10)
    /// gives 3 bags.
    /// </summary>
    public static float percentBags = .3f;   
    
    //Serialized variables
    public Agent.Aircraft aircraft;
    public AircraftGate gate;
    public BaggageCarousel carousel;
    /// <summary>
    /// Nullable, so "no location set" is a distinct value rather than a default vector.
    /// </summary>
    public Vector2? luggageLocation;

    //NOT Serialized variables
    [NonSerialized]
    public Airline airline;
    
    //From this point on, all variables are presumed near constant because of deserializing behavior
    public FlightSchema flightSchema;
    public string prefabName;
    public int arrivalTime;
    public int departureTime;
    public int nArriving;
    public int nDeparting;
    public int nSpawnedArrivalPax = 0;
    public int nSpawnedDeparturePax = 0;
    public int nSpawnedArrivalBags = 0;
    public int nSpawnedDepartureBags = 0;
   
    /// <summary>
    /// Raw target count, clamped through the `nDepartingRequiringSpawn` setter.
    /// </summary>
    private int _nDepartingRequiringSpawn = 0;
    public int nDepartingPendingSpawn = 0;
    public int nDepartingCheckedIn = 0;
    public int nDepartingSecured = 0;
    public int nDepartingScanned = 0;

    public StatusReason reason;
	
    [JsonIgnore]
    public List<Luggage> luggage = new List<Luggage>();
    [JsonIgnore]
	public List<Passenger> passengers = new List<Passenger>();

	/// <summary>
	/// A bit mask of `Status` values. Several bits can be set at once, so the flight starts with
	/// only the Scheduled bit.
	/// </summary>
	public int status = (int)Status.Scheduled;

    private FlightSpawnValidator _validator;

    [JsonConstructor]
    private Flight()
    {
    }

    public Flight(Aircraft resource, Airline airline, int arrivalTime, int departureTime, FlightSchema schema)
    {
        // Only the prefab path is stored. `AircraftResource` and `SpawnAircraft` reload the
        // aircraft from this path.
        this.prefabName = resource.GetComponent<Prefab>().path;
        this.airline = airline;
        this.arrivalTime = arrivalTime;
        this.departureTime = departureTime;
        flightSchema = schema;
        
        validator = new FlightSpawnValidator(resource);

        // The airline is asked for the departing and arriving counts separately, so the two can
        // differ.
        nDeparting = airline.GetPassengerCount(resource.Capacity);
        nArriving = airline.GetPassengerCount(resource.Capacity);
        gate = schema.gate;
    }

    [JsonIgnore]
    public int nArrivalBags
    {
        get
        {
            return (int)Mathf.Round(percentBags * nArriving);
        }
    }
	
    [JsonIgnore]
    public int nDepartingBags
    {
        get
        {
            return (int)Mathf.Round(percentBags * nDeparting);
        }
    }

    public FlightSpawnValidator validator
    {
        get
        {
            return _validator;
        }
        set
        {
            _validator = value;
        }
    }

    public bool isStatus(Status test)
    {
        // True only when every bit in `test` is set.
        return (status & (int)test) == (int)test;
    }

    public void addStatus(Status test)
    {
        status = status | (int)test;
    }

    public void removeStatus(Status test)
    {
        status = status & ~(int)test;
    }

    [JsonIgnore]
    public bool Scheduled
    {
        get
        {
            return isStatus(Status.Scheduled);
        }
    }

    [JsonIgnore]
    public bool DelayedArrival
    {
        get
        {
            return isStatus(Status.DelayedArrival);
        }

        set
        {
            // Assigning this property only ever sets the bit. Nothing in this class clears
            // DelayedArrival.
            addStatus(Status.DelayedArrival);
        }
    }

    [JsonIgnore]
    public bool Spawned
    {
        get
        {
            return isStatus(Status.Spawned);
        }

        set
        {
            addStatus(Status.Spawned);
        }
    }

    [JsonIgnore]
    public bool Landed
    {
        get
        {
            return isStatus(Status.OnGround);
        }

        set
        {
            addStatus(Status.OnGround);
        }
    }

    [JsonIgnore]
    public bool Taxiing
    {
        get
        {
            // On the ground but not yet at a gate. The Departed setter clears OnGround, so this
            // becomes false once the flight leaves.
            return isStatus(Status.OnGround) && !isStatus(Status.Docked);
        }
    }

    [JsonIgnore]
    public bool Docked
    {
        get
        {
            return isStatus(Status.Docked);
        }
        set
        {
            addStatus(Status.Docked);
        }
    }

    [JsonIgnore]
    public bool DelayedDeparture
    {
        get
        {
            return isStatus(Status.DelayedDeparture);
        }

        set
        {
            addStatus(Status.DelayedDeparture);
        }
    }

    [JsonIgnore]
    public bool Departing
    {
        get
        {
            // Reads the same bit as `Departed` but ignores OnGround, so it is also true while the
            // aircraft is still on the ground after departure was flagged.
            return isStatus(Status.Departed); // Departed before, also departing condition...
        }

        set
        {
            addStatus(Status.Departed);
        }
    }

    [JsonIgnore]
    public bool Departed
    {
        get
        {
            return isStatus(Status.Departed) && !isStatus(Status.OnGround);
        }

        set
        {
            addStatus(Status.Departed);
            // Clearing OnGround here is what makes the `Departed` getter true and `Taxiing` false.
            removeStatus(Status.OnGround);
        }
    }

    [JsonIgnore]
    public bool Despawned
    {
        get
        {
            return isStatus(Status.Despawned);
        }

        set
        {
            addStatus(Status.Despawned);
        }
    }

    [JsonIgnore]
    public bool Canceled
    {
        get
        {
            return isStatus(Status.Canceled);
        }

        set
        {
            addStatus(Status.Canceled);
        }
    }

    [JsonIgnore]
    public bool isDelayed
    {
        get
        {
            // Once landed, lateness is measured against departure; before that, against arrival.
            if (Landed)
            {
                return GameTimer.Minute > departureTime + 15; 
            }
            else
            {
                return GameTimer.Minute > arrivalTime + 15; // 15 minute grace period for lates
            }
        }
    }

    //to be used with paxSpawnDuration to determine how long until paxes start showing
    [JsonIgnore]
    public float timeToDeparture01
    {
        get
        {
            // Fraction of the spawn window already elapsed, clamped to 0..1. Example:
            // departureTime 600 at minute 450 gives 450 - 300 = 150, so 150 / 300 = 0.5.
            return Mathf.Clamp(GameTimer.Minute - (departureTime - PaxSpawnDuration), 0, PaxSpawnDuration) / (float)PaxSpawnDuration;
        }
    }

    [JsonIgnore]
    public int nDepartingRequiringSpawn {
        get
        {
            // Remaining passengers still to request. Example: stored 150, 40 spawned and 10
            // pending gives 100.
            return _nDepartingRequiringSpawn - nSpawnedDeparturePax - nDepartingPendingSpawn;
        }
        set
        {
            // Example: setting 200 with nDeparting 150 stores 150.
            _nDepartingRequiringSpawn = Mathf.Clamp(value, 0, nDeparting);
        }
    }

    [JsonIgnore]
    public bool bTimeToSpawnAircraft
    {
        // The aircraft becomes eligible to spawn 20 minutes before its scheduled arrival.
        get { return GameTimer.Minute >= arrivalTime - 20; }
    }

    [JsonIgnore]
    public bool bTimeToDepart
    {
        get { return GameTimer.Minute >= departureTime; }
    }

    [OnDeserializedAttribute]
    private void Deserialized(StreamingContext context)
    {
        //Set references
        airline = flightSchema.airline;
    }

    public void ConfigureDepartingPassenger(Passenger passenger)
    {
        // Passengers and bags are both counted down, so the overall bag total lands near
        // nDepartingBags.
        int paxLeft = nDeparting - nSpawnedDeparturePax;
        int bagsLeft = nDepartingBags - nSpawnedDepartureBags;
        double chance = ((double)bagsLeft / (double)paxLeft);
        // Only the last passenger takes every remaining bag. Any other passenger gets one bag with
        // probability bagsLeft/paxLeft; a ratio of 1 or more always yields one. Example: 3 bags
        // and 10 passengers left gives a 0.3 chance.
        int nbags = (chance > 1 && paxLeft == 1) ? bagsLeft : (RandomInstance.rand.NextDouble() < chance ? 1 : 0);
		
        if (nbags > 0)
        {
            if (Debug.isDebugBuild && nbags > 1)
            {
                Debug.Log("nbags assigned=" + nbags);
            }
            for (int i = 0; i < nbags; i++)
            {
                // The setup callback wires the bag to this passenger and flight.
                ObjectPool.current.Fetch<Luggage>("无可放置处/包裹", true, luggage =>
                {
                    luggage.passenger = passenger;
                    luggage.flight = this;
                    luggage.state = Luggage.State.AgentDeparture;
                    passenger.checkedBags.Add(luggage);
                    passenger.GrabObject(luggage.prefab, true);
                });
                // Counted per bag requested, inside the loop, not inside the callback.
                nSpawnedDepartureBags++;
            }
        }
        nSpawnedDeparturePax++;
    }

    /// <summary>
    /// When an arriving Passenger is configured, find a Luggage item with a null passenger and give it to them
    /// </summary>
    public void ConfigureArrivalPassenger(Passenger passenger)
    {
        int paxLeft = nArriving - nSpawnedArrivalPax;
        // Only bags not yet assigned to a passenger are eligible. They are handed out in list
        // order, first ones first.
        List<Luggage> unassignedLuggage = this.luggage.FindAll(e => e.passenger == null);
        double chance = (double)unassignedLuggage.Count / (double)paxLeft;
        // Same rule as for departures: the last passenger gets every remaining bag, others at most
        // one.
        int nBags = (chance > 1 && paxLeft == 1) ? unassignedLuggage.Count : (RandomInstance.rand.NextDouble() < chance ? 1 : 0);
		
        if (Debug.isDebugBuild && nBags > 1)
            Debug.Log("unassigned=" + unassignedLuggage.Count + " paxLeft=" + paxLeft + " chance=" + chance + " nBags=" + nBags);

        if (nBags > 0)
        {
            for (int i = 0; i < nBags; i++)
            {
                Luggage luggage = unassignedLuggage[i];
                luggage.passenger = passenger;
                passenger.checkedBags.Add(luggage);
            }
        }
        nSpawnedArrivalPax++;
    }

    public string StatusReasonToText(StatusReason reason)
    {
        if (reason == StatusReason.AirportInvalid)
        {
            return "Airport operational requirements";
        }
        else if (reason == StatusReason.Weather)
        {
            return "Severe weather";
        }
        else if (reason == StatusReason.Runway)
        {
            return "Failed to reserve runway";
        }
        else if (reason == StatusReason.Gate)
        {
            return "Failed to reserve gate";
        }
        else if (reason == StatusReason.Expired)
        {
            return "Expired";
        }
        else if (reason == StatusReason.Reneged)
        {
            return "Reneged by airline";
        }
        // Returns null for None or any reason not listed above.
        return null;
    } 

    public List<LuggageRoutingStation> stationsWithLuggage()
    {
        List<LuggageRoutingStation> stations = new List<LuggageRoutingStation>();
        foreach (Luggage luggage in this.luggage)
        {
            // Collects each distinct router station with a bag currently moving to it or waiting
            // at it.
            if (luggage.state == Luggage.State.MoveToRouter || luggage.state == Luggage.State.ReadyRouter) {
				if (!stations.Contains(luggage.destination.station))
                {
                    stations.Add(luggage.destination.station);
                }
            }
        }

        return stations;
    }

    public List<TicketingDesk> desksWithLuggage()
    {
        List<TicketingDesk> desks = new List<TicketingDesk>();
        foreach (Luggage luggage in this.luggage)
        {
            // Only bags in the Checked state count, with duplicate desks removed.
            if (luggage.state == Luggage.State.Checked)
            {
                if (!desks.Contains(luggage.destination.desk))
                {
                    desks.Add(luggage.destination.desk);
                }
            }
        }

        return desks;
    }

    public String FlightStatus()
    {
        // Order matters: Departed is tested before Departing because Departing is true whenever
        // the Departed bit is set. The time-based labels apply only when no status bit matched.
        if (Canceled)
        {
            return "Cancelled<size=14>\n" + StatusReasonToText(reason) + "</size>";
		}
		else if (Departed)
		{
			return "已启程";
		}
		else if (Departing)
		{
			return "起飞";
		}
		else if (Taxiing)
		{
			return "地面滑行";
		} 
		else if (Docked)
		{
			return "登机口处";
		} 
		else if(Spawned)
		{
			return "最终目标";
		} 
		else if(DelayedArrival)
		{
			return "Delayed - En Route<size=14>\n" + StatusReasonToText(reason) + "</size>";
		} 
		else if (this.arrivalTime - GameTimer.Minute > 250) // Minimum airlines must schedule flights beforehand
		{
			return "已排定";
		}
		else
		{
			return "在途中";
		}
	}

	public bool ReserveGate()
	{
		// The checks short-circuit, so `Reserve` is attempted only on an idle, functional gate
		// large enough for the aircraft.
		if (gate.isIdle && gate.IsFunctional(false) && gate.IsBigEnough(aircraft) && gate.Reserve(aircraft))
		{
			return true;
		}

		return false;
	}

	public string AircraftName()
	{
		// Strips the aircraft folder prefix from the resource path to get a display name.
		return prefabName.Replace("Vehicles/Aircraft/", string.Empty);
	}

	public void SpawnAircraft()
	{
		if (!Spawned && bTimeToSpawnAircraft)
		{
			// Spawned is set before the fetch, so a repeat call cannot request a second aircraft.
			Spawned = true;
			aircraft = ObjectPool.current.Fetch<Aircraft>(prefabName, true,
				agent =>
				{
					// The aircraft starts off-screen with its sprite hidden, carrying the arriving
					// passenger count.
					agent.transform.position = new Vector3(-1000, -100, 100);
					agent.flight = this;
					agent.GetComponent<SpriteRenderer>().enabled = false;
					agent.currentCapacity = nArriving;
					agent.SetRandomAttributes();
				});
		}
	}

	public void OnArrival()
	{
		// The Landed guard keeps the fees from being charged twice. The terminal fee is charged
		// per passenger, arriving plus departing.
		if (!Landed)
		{
			Landed = true;
			Game.current._money.ChangeBalance(UIPricing.RunwayUsageFee, flightSchema.name + "- 跑道使用");
			Game.current._money.ChangeBalance(UIPricing.TerminalUsageFee * (nDeparting + nArriving), flightSchema.name + "- 航站楼使用");
		}
	}

	public void OnDeparted()
	{
		if (Departed)
		{
			return;
		}

		// Charges the runway fee a second time, for departure. The guard on the line above stops a
		// repeat charge.
		Departed = true;
		Game.current._money.ChangeBalance(UIPricing.RunwayUsageFee, flightSchema.name + "- 跑道使用");
	}
	
	public void SetDelayed()
	{
		// Each phase can add at most one delay to the day's report.
		if (Landed && !DelayedDeparture)
		{
			DelayedDeparture = true;
			Game.current.TodaysReportData().FlightsDelayed += 1;
		}
		else if (!Landed && !DelayedArrival)
		{
			DelayedArrival = true;
			Game.current.TodaysReportData().FlightsDelayed += 1;
		}
	}

	public void ReleaseAll()
	{       
        // The runway is only known through the validator; the gate is checked separately because
        // it may be null.
        if (this.validator.selectedRunway != null)
        {
            this.validator.selectedRunway.Release(aircraft);
        }

		if (gate != null)
		{
			gate.Release(aircraft);
		}
	}

	public void Cancel()
	{
		if (!Canceled)
		{
			Canceled = true;
			Game.current.TodaysReportData().FlightsCanceled += 1;

			ReleaseAll();

			if (aircraft != null)
			{
				if (Spawned)
				{
					// The pooled aircraft is disposed only if it was actually spawned.
					ObjectPool.current.Dispose(aircraft.gameObject);
				}
			}
		}
	}

	public bool ContainsTimeArrivalRunway(int t)
	{
		// The range has zero width, so this is true only when t equals arrivalTime.
		return this.arrivalTime <= t && t <= this.arrivalTime;
	}

	public bool ContainsTimeDepartureRunway(int t)
	{
		return this.departureTime <= t && t <= this.departureTime;
	}

	public bool ContainsTime(int t)
	{
		return this.arrivalTime <= t && t <= this.departureTime;
	}

	public override string ToString()
	{
		return " Arr=" + FormatTime(this.arrivalTime)
		  + " Dep=" + FormatTime(this.departureTime)
		  + "  NTTD=" + this.timeToDeparture01.ToString("0.00")
		  + (GameTimer.instance.CurrentMinute() >= this.arrivalTime ? "-- 已抵达" : "-- 抵达于" + (this.arrivalTime - GameTimer.instance.CurrentMinute()) + "分钟")
		  + (gate != null ? "登机口处" + gate.name : string.Empty)
		  + " (" + ((this.departureTime - this.arrivalTime) / 60f).ToString("0.0") + "hr layover)";
	}

    public Aircraft AircraftResource()
    {
        return Resources.Load<Aircraft>(prefabName);
    }

    public string FormatTime(int what)
    {
        // Wraps to a day of 1440 minutes. Example: 1500 becomes 60, giving hour 1, minute 0,
        // "0100".
        int hour = (what % 1440) / 60;
        int min = (what % 1440) - 60 * hour;
        return hour.ToString("00") + min.ToString("00");
    }

    public enum Status
    {
        /// <summary>
        /// Powers of two, so several states can be combined in `status`.
        /// </summary>
        Scheduled = 1,
        Enroute = 2,
        DelayedArrival = 4,
        Spawned = 8,
        OnGround = 16,
        Docked = 32,
        DelayedDeparture = 64,
        Departed = 128,
        Despawned = 256,
        Canceled = 512,
        ManualBaggageInbound = 1024
    }

    public enum StatusReason
    {
        None = 0,
        AirportInvalid = 1,
        Weather = 2,
        Runway = 3,
        Gate = 4,
        Expired = 5,
        Reneged = 6
    }
}
