/*
 * Rest need that only randomises its starting score between 0 and 0.5.
 */
using UnityEngine;
using Newtonsoft.Json;

namespace Needs
{
    [System.Serializable]
    public class Rest : Need
    {
        [JsonConstructor]
        private Rest() { }

        public Rest(Agent.Passenger agent) : base(agent)
        {
            score = Random.Range(0f, 0.5f);
        }
    }

}
