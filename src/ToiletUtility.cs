/*
 * Toilet smart object with the same cached restroom-zone functional check as the sink, and with
 * queueing switched off in `Awake`. During use the passenger's bottom is hidden. Once more than 90
 * has elapsed it flushes, restores the appearance, reports to `DirtyFloorManager`, lowers bladder
 * by 0.9, raises cleanliness by 0.4 (both clamped to 0 to 1) and returns true.
 */
using UnityEngine;
using System.Collections.Generic;

public class ToiletUtility : SmartObject {
    public override bool IsFunctional(bool realtime = false) {
        if (!realtime && FunctionalErrors != null) {
            return (FunctionalErrors.Count == 0);
        }
        base.IsFunctional(realtime);
        if (GetZone() == null || GetZone().type != Zone.ZoneType.Restroom || !GetZone().MeetsRequirements()) {
            FunctionalErrors.Add("需要可运行的洗手间区、");
        }
        return FunctionalErrors.Count == 0;
    }

    protected override void Awake() {
        base.Awake();
        // Set after `base.Awake` so the base setup cannot overwrite it.
        queueEnabled = false;
    }

    public override Dictionary<System.Type, float> Effects(Agent.BaseAgent agent){
        base.Effects(agent);
        effects[typeof(Needs.Bladder)] = -0.9f;
        return effects;
    }

    protected override void Ready_Enter(Agent.Passenger cur) {
        base.Ready_Enter(cur);
        cur.appearance.HideBottom();
    }

    protected override bool Ready_FixedUpdate(Agent.Passenger cur) {
        base.Ready_FixedUpdate(cur);
        if (t_start[cur] > 90f) {
            AkSoundEngine.PostEvent("Toilet_Flush", gameObject);
            cur.appearance.ShowBottom();
            DirtyFloorManager.instance.OnUseToilet(cur);
            var bladder = cur.needs.Find<Needs.Bladder>();
            var cleanliness = cur.needs.Find<Needs.Cleanliness>();
            bladder.score += -0.9f;
            bladder.score = Mathf.Clamp01(bladder.score);

            // The cleanliness score rises here; 0.8 plus 0.4 clamps to 1.
            cleanliness.score += 0.4f;
            cleanliness.score = Mathf.Clamp01(cleanliness.score);

            return true;
        }

        return false;
    }
}
