/*
 * Tracks one agent need as a 0..1 score that rises each update while enabled (or while
 * tickWhenDisabled is set), offset by a decaying inhibition. The net value passes through an
 * attenuation curve, and the need counts as satisfied when disabled or when that value is at or
 * below the activation threshold.
 */
using UnityEngine;
using System;
using Newtonsoft.Json;
using Agent;

namespace Needs {
  [System.Serializable]
  public class Need {
    [NonSerialized]
    public Agent.Passenger agent;
    [NonSerialized]
    public NeedManager manager;

    public float score = 0;
    [JsonIgnore]
    protected bool tickWhenDisabled = false;
    public float tick = 0.008f;
    public float inhibition = 0.0f;
    public bool enabled = true;

    [JsonIgnore]
    public virtual int weight { get { return 100; } }

    [JsonIgnore]
    public virtual bool isPersistent { get { return true; }}

    [JsonIgnore]
    public bool isActive {
      get {
        return isPersistent;
      }
    }
    [JsonIgnore]
    public virtual float activationThreshold {
      get {
        return isPersistent ? 0.2f : 0.0f;
      }
    }
    [JsonIgnore]
    public virtual float AttenuatedScore {
      get {
        // Inhibition is subtracted before clamping, so score 0.5 with inhibition 0.7 clamps to 0.
        return Attenuate(score - inhibition);
      }
    }

    [JsonIgnore]
    public bool satisfied {
      get {
        return !enabled || AttenuatedScore <= activationThreshold;
      }
    }

    [NonSerialized]
    public AttenuationCurve attenuation;

    [JsonConstructor]
    protected Need() {}
    
    public Need(Agent.Passenger passenger) {
      agent = passenger;
    }

    /// <summary>
    /// attenuation is not serialized and neither constructor sets it, so it must be assigned before
    /// this runs.
    /// </summary>
    public float Attenuate(float raw_score) {
      return attenuation.curve.Evaluate(Mathf.Clamp01(raw_score));
    }

    public virtual void Update() {
      if (enabled || tickWhenDisabled) {
        if (inhibition > 0.0) {
          inhibition = Mathf.Clamp01(inhibition - 0.01f * GameTimer.tick);
        }

        // With tick 0.008 and GameTimer.tick 1, score climbs from 0 to its cap of 1 in 125
        // updates.
        score = Mathf.Clamp01(score + tick * GameTimer.tick);
      }
    }

    public override string ToString() {
      return GetType().ToString().Replace("Needs.", string.Empty);
    }

    public virtual Agent.BaseAgent.State DesiredState() {
      return BaseAgent.State.None;
    }

    public void Increment(float amount) {
      score = Mathf.Clamp01(score + amount);
    }
  }
}
