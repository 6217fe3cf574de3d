/*
 * Sink smart object that counts as functional only inside a working restroom zone. `SetupWater`
 * runs from `Awake` and again one second after placement. It finds a child particle system, sorts
 * it just above the sink sprite, moves it to the "water" marker and turns emission off.
 * `Ready_Enter` starts the water with a sound event, `Ready_FixedUpdate` lowers the cleanliness
 * need each tick, and `Ready_Exit` stops the water and notifies `DirtyFloorManager`.
 */
using UnityEngine;
using System.Collections.Generic;

public class SinkUtility : SmartObject {
    private ParticleSystem water;
    private ParticleSystem.EmissionModule water_emission;

    protected override void Awake() {
        base.Awake();
        SetupWater();
    }

    public override bool IsFunctional(bool realtime = false) {
        // Unless `realtime` is set, an existing `FunctionalErrors` list is reused as a cached
        // result; otherwise the base check runs again and the zone is checked.
        if (!realtime && FunctionalErrors != null) {
            return (FunctionalErrors.Count == 0);
        }
        base.IsFunctional(realtime);
        if (GetZone() == null || GetZone().type != Zone.ZoneType.Restroom || !GetZone().MeetsRequirements()) {
            // The error is added when there is no zone, when the zone is not a restroom, or when
            // it fails its requirements.
            FunctionalErrors.Add("需要可运行的洗手间区、");
        }

        return FunctionalErrors.Count == 0;
    }
    public void OnPlacement() {
        // `Invoke` calls the method by name after one second of game time.
        Invoke("SetupWater", 1f);
    }
    private void SetupWater() {
        water = GetComponentInChildren<ParticleSystem>();
        // The stored `EmissionModule` is Unity's struct handle to the system, so toggling
        // `enabled` on it switches the live particle emission.
        water_emission = water.emission;
        water.GetComponent<Renderer>().sortingLayerName = "Entities";
        water.GetComponent<Renderer>().sortingOrder = gameObject.GetComponent<SpriteRenderer>().sortingOrder + 1;
        water.gameObject.transform.position = gameObject.GetComponent<PlaceableObject>().GetMarker("water").worldPosition();
        StopWater();
    }
    private void StopWater() {
        water_emission.enabled = false;
    }
    private void StartWater() {
        water_emission.enabled = true;
        AkSoundEngine.PostEvent("Sink_Use", gameObject);
    }

    public override Dictionary<System.Type, float> Effects(Agent.BaseAgent agent) {
        base.Effects(agent);
        effects[typeof(Needs.Cleanliness)] = -1f;
        return effects;
    }

    protected override void Ready_Enter(Agent.Passenger agent) {
        StartWater();
        base.Ready_Enter(agent);
    }

    protected override bool Ready_FixedUpdate(Agent.Passenger cur) {
        base.Ready_FixedUpdate(cur);
        var cleanliness = cur.needs.Find<Needs.Cleanliness>();
        // The score drops 0.5 per unit of `GameTimer.tick` and is clamped to 0 to 1; a tick of 0.1
        // lowers it by 0.05.
        cleanliness.score += -0.5f * GameTimer.tick;
        cleanliness.score = Mathf.Clamp01(cleanliness.score);

        // Use ends only after more than 45 has elapsed and the need reports satisfied.
        return (t_start[cur] > 45 && cleanliness.satisfied);
    }
    protected override void Ready_Exit(Agent.Passenger cur) {
        StopWater();
        base.Ready_Exit(cur);

        DirtyFloorManager.instance.OnUseSink(cur);
    }
}
