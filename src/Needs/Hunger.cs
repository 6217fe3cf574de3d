/*
 * Hunger need with randomised start values: arrivals draw a score of 0–0.5 and a tick of
 * 0.0015–0.0025, while others draw a score of 0.3–0.5 with a fixed tick of 0.002.
 */
using UnityEngine;
using Newtonsoft.Json;

namespace Needs
{
    [System.Serializable]
    public class Hunger : Need
    {
        [JsonConstructor]
        private Hunger() { }

        public Hunger(Agent.Passenger agent) : base(agent)
        {
            if (agent.isArrival)
            {
                score = Random.Range(0f, 0.5f);
                tick = Random.Range(0.0015f, 0.0025f);
            }
            else
            {
                score = Random.Range(0.3f, 0.5f);
                tick = 0.002f;
            }
        }
    }
}
