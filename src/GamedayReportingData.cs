using UnityEngine;
using System.Collections.Generic;
using Newtonsoft.Json;
using System;

[System.Serializable]
public class GamedayReportingData { //documents activity for a given game day
	public static int LogDays = 30; //number of days of history to keep in game state
	public static Dictionary<int, string> Sentiments = new Dictionary<int, string>();
	public enum Sentiment {
		HUNGER_NOT_FOUND = 0, //hunger need, couldn't find anything
		HUNGER_NOT_FOUND_NEAR_GATES = 1, //hunger need, couldn't find food ANYWHERE near the gates (food court & fcc cafe included; prep carts ignored)
		HUNGER_NOT_WELLFED = 2, //hunger need -> found food, didn't like it
		HUNGER_SERVICE = 3, //hunger need -> found food, food options not diverse enough
		BLADDER_NOT_FOUND = 4, //bladder need, couldn't find anything
		SECURITY_WAS_LAX = 5, //security need, agent forced to clear securitypass (no bag scanner found)
	}
	#region Summary
	[JsonIgnore] public float s_boardflight {
		//flights boarded / flight attempts
		get {
			// Zero attempts gives 0 rather than dividing by zero; e.g. 30 boarded and 10 missed
			// gives 30/40 = 0.75.
			return MissedFlight + BoardedFlight == 0 ? 0 : (float)BoardedFlight / (MissedFlight + BoardedFlight);
		}
	}
	public float s_sentiment; //airport satisfaction (percent)
	public int s_i = 0; //total samples taken
	[JsonIgnore] public int day;
    public int n_carousels,//number of non-broken carousels
		ScheduledPassengers_Departures, //number of passengers scheduled to lv. on flights
		MissedFlight,//number of passengers who missed their flights
		BoardedFlight, //number of passengers who boarded their flight
		LuggageLost, LuggageSucceeded,
		FlightsCount, FlightsCanceled, FlightsDelayed;

	public Dictionary<string, double> CashChanges = new Dictionary<string, double>(); //category => value
	[JsonIgnore] public List<MonetaryTransaction> Transactions = new List<MonetaryTransaction>();
	public Dictionary<string, float> AirlineInterestLevels = new Dictionary<string, float>();
	#endregion

	#region Data Collection
	Dictionary<int, int> _sentiment = new Dictionary<int, int>(
			); //sentiment -> number of times this sentiment has been expressed

	[System.Serializable]
	public class MonetaryTransaction {
		public string reason;
		public double amount;
		public DateTime realtime_timestamp;
		public double game_timestamp;
		public MonetaryTransaction(string _reason, double _amount) {
			reason = _reason;
			amount = _amount;
			realtime_timestamp = DateTime.Now;
			game_timestamp = GameTimer.instance.totalGameSeconds;
		}
		public string FormattedTimeAgo() { return Util.ToRelativeDate(realtime_timestamp); }
		public string Color() { return amount < 0 ? "red" : "green"; }
	}
	#endregion

	#region Instance methods
	/// <summary>
	/// Parameterless constructor for JSON loading; it leaves Sentiments untouched and day at 0,
	/// because day is not serialized.
	/// </summary>
	[JsonConstructor] GamedayReportingData() { }
	public GamedayReportingData(int day = 1) {
		this.day = day;
		// Sentiments is static and shared by every report, so it is filled only by the first
		// instance built.
		if (Sentiments.Count == 0) { //initialize sentiments (no constructor to do this b/c static)
			Sentiments.Add((int)Sentiment.HUNGER_NOT_FOUND, "我找不到可以吃饭的地方");
			Sentiments.Add((int)Sentiment.HUNGER_NOT_FOUND_NEAR_GATES, "登机口旁没有足够的食物选项");
			Sentiments.Add((int)Sentiment.HUNGER_NOT_WELLFED, "他们有自动贩卖机");
			Sentiments.Add((int)Sentiment.HUNGER_SERVICE, "零售人员看起来很疲劳");
			Sentiments.Add((int)Sentiment.BLADDER_NOT_FOUND, "这里没有洗手间！");
			Sentiments.Add((int)Sentiment.SECURITY_WAS_LAX, "安保简直是个笑话");
		}
	}
	/// <summary>
	/// Records one more expression of the given sentiment
	/// </summary>
	public void Survey(Sentiment id) {
		// A sentiment's first occurrence starts its count at 0 before the increment.
		if (!_sentiment.ContainsKey((int)id)) _sentiment[(int)id] = 0;
		_sentiment[(int)id]++;
	}
	/// <summary>
	/// Aggregates more data and cleans up data for stats that can't be ahead-of-time calculated
	/// </summary>
	public void Finalize() {
		Debug.Log("Finalizing report data for day " + day);
		// Counts carousels at finalize time only, so repeated calls add to n_carousels again.
		foreach (var carousel in GameObject.FindObjectsOfType<BaggageCarousel>()) {
			if (carousel.IsFunctional()) n_carousels++;
		}
		//garbage collection for gamedayreportingdata
		if (day > LogDays) {
			// Walks backward from the oldest day outside the window and stops at the first gap; on
			// day 35 with LogDays 30 it removes days 5, 4, 3... until one is missing.
			for (int d = day - LogDays; d > 0; d--) {
				if (Game.current.GameReports.ContainsKey(d)) {
					Game.current.GameReports.Remove(d);
				} else {
					break;
				}
			}
		}
		// Runs after old reports are pruned.
		Airline.SetAllInterestLevels();
	}
	public void SampleSatisfaction() {
		float agg;
		if (AgentSatisfaction.GetAggregate(out agg)) {
			s_i++; //increment samples taken
			// Running mean, so no list of samples is kept; e.g. an average of 0.5 over 1 sample
			// plus a new 0.8 gives 0.5 + 0.3/2 = 0.65.
			s_sentiment += (agg - s_sentiment) / s_i; //recalculate average satisfaction
			Debug.Log("Sampling satisfaction ("+s_i+"): "+s_sentiment);
		}
	}
	/// <summary>
	/// Provides X most recent Monetary Transactions
	/// </summary>
	public List<MonetaryTransaction> RecentTransactions(int max_to_get) {
		List<MonetaryTransaction> recent = new List<MonetaryTransaction>();
		// Newest first; the i > -1 test stops early when fewer than max_to_get transactions exist,
		// and zero or a negative max gives an empty list.
		for (int i = Transactions.Count-1; i >= Transactions.Count-max_to_get && i > -1; i--) {
			recent.Add(Transactions[i]);
		}
		return recent;
	}
	#endregion
}
