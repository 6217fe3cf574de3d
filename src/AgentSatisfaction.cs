/*
 * Keeps a slow exponential moving average of each need's attenuated score for one passenger and
 * turns these averages into a weighted satisfaction score. OnSpawn reads the needs from the
 * NeedManager on the same object, zeroes their means, normalizes the weights and takes a first
 * sample. Update then samples again once per game minute while the game runs. Fail and Succeed fix
 * a need's mean, disable the need and renormalize the weights. GetAggregate averages the score
 * over all passengers.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class AgentSatisfaction : MonoBehaviour {
	public List<Needs.Need> needs = new List<Needs.Need>();
	public List<Needs.Need> activeNeeds = new List<Needs.Need>();

	public Dictionary<Needs.Need, float> means = new Dictionary<Needs.Need, float>();
	public Dictionary<Needs.Need, float> weights = new Dictionary<Needs.Need, float>();
	
	private GameObject txtObject;
	private TextMesh tm;

	private float alpha = 0.01f;
	private Needs.NeedManager mgr;
	private bool tracking;
	private int next_sample_at;

	public float score {
		get {
			// Inactive needs have weight 0. For example, weights 0.75 and 0.25 with means 0.4 and
			// 0.8 give 1 − (0.3 + 0.2) = 0.5.
			return 1 - needs.Sum(e => weights[e] * means[e]);
		}
	}

	public void NormalizeWeights() {
		activeNeeds = needs.FindAll( e => e.isActive);
			
		// Active weights 2 and 6 give a divisor of 8 and normalized weights 0.25 and 0.75. With no
		// active need, no weight is divided, so a zero divisor is never used.
		float divisor = activeNeeds.Sum(e => e.weight);

		foreach (Needs.Need need in needs) {
			weights[need] = activeNeeds.Contains(need) ? need.weight / divisor : 0;
		}
	}

	private void OnSpawn() {
		tracking = true;
		mgr = GetComponent<Needs.NeedManager>();
		needs = mgr.needs;

		foreach (Needs.Need need in needs) {
			means[need] = 0;
		}

		NormalizeWeights();
		SampleEMA();
	}

	private void OnPool() {
		tracking = false;

		means.Clear();
		weights.Clear();
	}

	private void Update() {
		if (tracking && GameTimer.Speed > 0 && GameTimer.Minute >= next_sample_at) {
			SampleEMA();
		}
	}

	public void Fail<T>() where T : Needs.Need {
		var need = FindNeed(typeof(T));

		if (need != null && needs.Contains(need) && need.enabled) {
			// A failed need keeps its mean at 1, because SampleEMA skips disabled needs.
			means[need] = 1;
			need.enabled = false;
			NormalizeWeights();
		}
	}

	public void Succeed<T>() where T : Needs.Need {
		var need = FindNeed(typeof(T));

		if (need != null && needs.Contains(need) && need.enabled) {
			means[need] = 0;
			need.enabled = false;
			NormalizeWeights();
		}
	}

	public void Watch(Needs.Need need) {

	}

	private void SampleEMA() {
		// Update waits until this game minute, so sampling happens at most once per minute.
		next_sample_at = GameTimer.Minute + 1;

		foreach (Needs.Need need in needs) {
			if (need.isPersistent && need.enabled) {
				float val = need.Attenuate(need.score);
				// With alpha 0.01, a mean of 0 and a sample of 1 give 0.01, so a mean moves slowly
				// toward recent values.
				means[need] = alpha * val + (1-alpha) * means[need];
			}		
		}
	}

	private Needs.Need FindNeed(System.Type type) {
		foreach (Needs.Need need in needs) {
			if (need.GetType() == type) { return need; }
		}

		return null;
	}

	public static bool GetAggregate(out float sentiment){
		sentiment = 0;

		int count = Game.current.passengers.Count;

		if (count == 0) { 
			return false; 
		}

		// count is above zero here, so the division below is defined.
		float sum = Game.current.passengers.Sum(e => e.satisfaction.score);

		sentiment = sum / count;

		return true;
	}
}
