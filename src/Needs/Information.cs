/*
 * Information need that lowers its score each update by the map's information effect under the
 * agent, before the base update runs.
 */
using UnityEngine;
using Newtonsoft.Json;

namespace Needs
{ 
    [System.Serializable]
    public class Information : Need
    {
        private float info_here;

        [JsonConstructor]
        private Information() {}

        public Information(Agent.Passenger agent) : base(agent)
        {
            score = Random.Range(0.25f, 0.6f);
            tick = 0.0002f;
        }

        public override void Update()
        {
            if (agent.mm.Position().IsValidMapPosition())
            {
                // Clamped to 0–1 and scaled by 1/100 per GameTimer.tick; for example, effect 0.5
                // with tick 2 lowers the score by 0.01. The position is truncated to a cell index.
                info_here = Mathf.Clamp01(Game.current.Map().informationEffect[(int)agent.mm.Position().x, (int)agent.mm.Position().y]);
                score -= info_here / 100f * GameTimer.tick;
            }
            base.Update();
        }
    }
}
