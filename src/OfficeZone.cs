/*
 * Marks a zone that at most one Administrator owns. Claim succeeds only when the zone is unowned
 * and meets its requirements, and it then refreshes the label. DisplayName shows the owner's name
 * while the zone is owned.
 */
using Newtonsoft.Json;
using UnityEngine;

[System.Serializable]
public class OfficeZone : Zone {
    [JsonProperty]
    public Agent.Administrator OfficeOwner;

    public OfficeZone(ZoneType t) : base(t) {
    }

    public override string DisplayName() {
        if (OfficeOwner == null)
            return (type).ToString();
        else
            return OfficeOwner.name + "的办公室";
    }

    public bool Claim(Agent.Administrator agent) {
        if (!IsClaimable())
            return false;
        OfficeOwner = agent;
        CalibrateTextAgain();
        return true;
    }

    public bool IsClaimable() {
        if (OfficeOwner == null)
            return MeetsRequirements();
        else
            return false;
    }
}
