/*
 * Turns passenger satisfaction into entries on a -1 to 1 scale and summarizes them. `LogStatistic`
 * stores a snapshot entry for an agent. `ToString2` builds fresh entries for every current
 * non-vehicle passenger, appends the stored log and formats the mean as a percentage.
 */
using UnityEngine;
using System;
using System.Linq;
using System.Collections.Generic;

using Agent;
using Airports;

[Serializable]
public class SatisfactionRating {
	public class Statistic {
		public int count;
		public float sum;
		public float mean;
		public float mean01;

		public string desc_percent;
		public string desc_words;
		/// <summary>
		/// Empty input yields mean 0 and "0%". A non-empty input whose mean is 0 maps to "50%"
		/// instead.
		/// </summary>
		public Statistic(List<Entry> input) {
			count = input.Count;
			sum = input.Sum(e => e.value);
			if(count == 0) {
				mean = 0f;
				mean01 = 0f;
				desc_percent = "0%";
				desc_words = "neutral";
				return;
			}
			mean = sum / count;
			// Maps -1 to 1 onto 0 to 1; for example, a mean of -0.4 gives 0.3.
			mean01 = (mean + 1f) * 0.5f;
			desc_percent = human_percent(mean);
			desc_words = human_qualifier(mean);
		}

		private string human_percent(float value) {
			float f_clamped = Mathf.Clamp(value, -1f, 1f);
			// A mean of 0.5 becomes 0.75 and formats with "P0" as a whole percentage such as 75%,
			// with culture-dependent spacing.
			return ((f_clamped + 1f) / 2f).ToString("P0");
		}
		private string human_qualifier(float value) {
			float f_clamped = Mathf.Clamp(value, -1f, 1f);
			// Each threshold is an inclusive upper bound: -0.2 counts as negative, 0.2 as neutral
			// and 0.61 as very positive.
			if(f_clamped <= -0.6f)
				return "<color=red>very negative</color>";
			else if(f_clamped <= -0.2f)
				return "<color=red>negative</color>";
			else if(f_clamped <= 0.2f)
				return "<color=yellow>neutral</color>";
			else if(f_clamped <= 0.6f)
				return "<color=green>positive</color>";
			else
				return "<color=green>very positive</color>";
		}

	}


	public class Entry {
		public int t;
		public Airline airline;
		public float value;
		public Entry(float value) {
			t = GameTimer.Minute;
			this.value = value;
		}
		/// <summary>
		/// Agents that are not passengers keep value 0 and no airline; a passenger with no flight
		/// gets a value but no airline.
		/// </summary>
		public Entry(Agent.BaseAgent agent) {
			t = GameTimer.Minute;
			if(agent is Passenger) {
				Passenger p = (agent as Passenger);
				if(p.flight != null) {
					airline = p.flight.airline;
				}
				// The passenger's 0..1 score, taken to the -1..1 range that Statistic reads.
				value = p.satisfaction.score * 2f - 1f;
			}
		}
	}

	List<Entry> data = new List<Entry>();

	public void LogStatistic(BaseAgent agent) {
		data.Add(new Entry(agent));
	}

	public string ToString2() {
		// Realtime entries are built on every call, and the stored log is added to them before
		// averaging.
		var rtc = RealtimeData();
		rtc.AddRange(data);
		return (new Statistic(rtc)).desc_percent + " Satisfaction Rating";
	}


	private List<Entry> RealtimeData(System.Type scope = null) {
		if(scope == null)
			scope = typeof(Passenger);

		List<Entry> realtime = new List<Entry>();
		foreach(var agent in Game.current.agents) {
			// Vehicles are excluded first. Other agents match the Passenger default scope or any
			// subclass through `IsAssignableFrom`.
			if((agent is Vehicle) == true) continue;
			
			if(agent.GetType() == scope || scope.IsAssignableFrom(agent.GetType()) ) {
				realtime.Add(new Entry(agent));
			}
		}
		return realtime;
	}
}
