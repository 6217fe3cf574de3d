using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Agent;
using Needs;
using Newtonsoft.Json;

namespace Needs {
    [System.Serializable]
    public class LifecycleDeparture : Lifecycle {
        [JsonConstructor]
        LifecycleDeparture() { init(); }
        public LifecycleDeparture(Passenger agent) : base(agent) {
            init();
            // Passengers without checked bags start with CheckBags already done.
            if(!agent.hasCheckedBags) {
                // mark CheckBags as done
                SetNeedDone(typeof(CheckBags));
            }
        }
        [JsonIgnore] public override int weight { get { return 500; } }
        [JsonIgnore] public override bool isPersistent { get { return false; } }
        public override void Update() {
            if(tier == 3) {
                // only show lifecycle bar when :
                // completing flight process ("LifecycleDeparture") -- soon to be a need/priority anyway
                score = 0.5f; // beginning of flight
            } else {
                // only show lifecycle stuff when counting down to departure
                int timeUntil = Mathf.Max(0,agent.flight.departureTime - GameTimer.Minute);
                if (timeUntil < 30) {
                    // almost there in beginning of flight
                    score = .99f;
                } else if (timeUntil > Flight.PaxSpawnDuration) {
                    // idk just a catchall prime; in practice: flight does not spawn for this long yet
                    score = 0;
                    if(tier == 0) { score = .5f; }      // sub-critical
                    if(tier == 1) { score = .4f; }      // critical
                } else {
                    // map time between flight spawn and departure time to 0-1 (linear, no curve)
                    score = Mathf.Clamp01((float)(Flight.PaxSpawnDuration-timeUntil)/(float)Flight.PaxSpawnDuration);
                    // The tier floors keep the score at or above .5 for tier 0 and .4 for tier 1.
                    if(tier == 0) { score = Mathf.Max(score,.5f); }   // sub-critical
                    if(tier == 1) { score = Mathf.Max(score,.4f); }   // critical
                }
            }
        }
        public override void init() {
            includedNeeds.Add(typeof(Tickets));
            includedNeeds.Add(typeof(CheckBags));
            includedNeeds.Add(typeof(Security));
            includedNeeds.Add(typeof(BoardFlight));
            includedNeeds.Add(typeof(LeaveAirport));
            tiers.Add(new int[]{0, 1});  // sub-critical, critical
            tiers.Add(new int[]{2});     // deprecated
            tiers.Add(new int[]{3});     // completing flight process ("LifecycleDeparture") -- soon to be need/priority anyway
            tiers.Add(new int[]{4});     // complete
        }
        public override Agent.BaseAgent.State DesiredState() {
            // Once BoardFlight is done, the passenger wants to be picked up.
            if(isNeedDone(typeof(BoardFlight))) {
                return Agent.BaseAgent.State.GetPickedUp; 
            }
            return Agent.BaseAgent.State.None;
        }
    }
}
