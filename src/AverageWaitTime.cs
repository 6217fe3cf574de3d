/*
 * Averages how long keyed items wait, in game seconds from GameTimer. AddKey stamps a start time
 * and an open end, EndKey closes the entry, and the compute methods average end minus start, or
 * now minus start while the entry is still open. Results are recomputed at most once per real
 * second, and both modes share the cached value.
 */
using UnityEngine;
using System.Collections.Generic;

public class AverageWaitTime
{
	private Dictionary<object, Dictionary<string, float>> index;
	private float windowSize = 3600;
	
	private float t_next_compute;
	private float _cached_avg_wait;

	public AverageWaitTime(float _windowSize = 3600) {
		windowSize = _windowSize;
		index = new Dictionary<object, Dictionary<string, float>>();
	}

	public void AddKey(object key) {
		// Replaces any existing entry, so adding a key again restarts its wait.
		index[key] = new Dictionary<string, float>();
		index[key]["start"] = (float)GameTimer.instance.totalGameSeconds;
		index[key]["end"] = Mathf.Infinity;
	}

	public float GetStartTime(object key) {
		if (key != null && index.ContainsKey(key)) {
			return index[key]["start"];
		}
		// Unknown or null keys report the current time, so now minus start gives zero.
		return (float)GameTimer.instance.totalGameSeconds;
	}

	public void EndKey(object key) {
		if(key != null && index.ContainsKey(key)) {
			index[key]["end"] = (float)GameTimer.instance.totalGameSeconds;
		}
	}

	public void RemoveKey(object key) {
		index.Remove(key);
	}

	public float ComputeByTime(object excludedAgent = null) {
		return _Compute(true, excludedAgent);
	}

	public float ComputeByCount() {
		return _Compute(false);
	}
	
	private float _Compute(bool windowIsTime, object excludedAgent = null) {
		// NOTE: Does not account for overlapping time windows
		if (Time.realtimeSinceStartup > t_next_compute) {
			t_next_compute = Time.realtimeSinceStartup + 1;
			
			if (index.Count == 0) {
				return 0;
			}
			
			float totalWaitTime = 0;
			float totalWaits = 0;
			float currentTime = (float)GameTimer.instance.totalGameSeconds;
			
			// Loops over a copy because ValidPair can remove entries, which would break
			// enumeration of the dictionary itself.
			foreach(object key in new List<object>(index.Keys)) {
				if (key != null && key != excludedAgent && ValidPair(key, windowIsTime)) {
					// For example, start 100 and end 200 add 100; an open entry started at 2900
					// adds 100 when now is 3000.
					totalWaitTime += Mathf.Min(index[key]["end"], currentTime) - index[key]["start"];
					totalWaits += 1;
				}
			}
			
			_cached_avg_wait = totalWaits > 0 ? (totalWaitTime / totalWaits) : 0;
		}
		
		return _cached_avg_wait;
	}

	/// <summary>
	/// Time mode removes and skips expired entries; count mode keeps every entry.
	/// </summary>
	private bool ValidPair(object key, bool windowIsTime) {
		if(windowIsTime) {
			if(HasExpired(index[key])) {
				RemoveKey(key);
			} else {
				return true;
			}
		}
		return !windowIsTime;
	}

	/// <summary>
	/// With a window of 3600, an entry started at 100 and ended is dropped once the clock passes
	/// 3700; open entries never expire.
	/// </summary>
	private bool HasExpired(Dictionary<string, float> entry) {
		return HasEnded(entry) && TimeWaited(entry) > windowSize;
	}

	private float TimeWaited(Dictionary<string, float> entry) {
		return (float)GameTimer.instance.totalGameSeconds - entry["start"];
	}

	private bool HasEnded(Dictionary<string, float> entry) {
		return entry["end"] != Mathf.Infinity;
	}
}
