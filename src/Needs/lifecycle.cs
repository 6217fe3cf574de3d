/*
 * Lifecycle need tracks which of a set of need types a passenger has completed and which tier of
 * them is current. The file also declares several plain need types and a Security need with fixed
 * weight and threshold. includedNeeds gives each tracked type a bit position in the iterator mask,
 * and tiers holds arrays of indices into includedNeeds. SetNeedDone sets a bit and recomputes tier
 * through set_tier, and NeedTypesInCurrentTier uses that tier to list its types.
 */
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Needs
{
    [System.Serializable]
    public class Lifecycle : Need
    {
        /// <summary>
        /// Not saved; Deserialized rebuilds it from iterator.
        /// </summary>
        [JsonIgnore]
        public int tier = 0;

        /// <summary>
        /// Bit mask of completed needs, where bit n stands for includedNeeds[n].
        /// </summary>
        public int iterator = 0;

        [System.NonSerialized]
        public List<System.Type> includedNeeds = new List<System.Type>();

        [System.NonSerialized]
        public List<int[]> tiers = new List<int[]>();

        [JsonConstructor]
        public Lifecycle() { }

        public Lifecycle(Agent.Passenger agent) : base(agent)
        {

        }

        [JsonIgnore]
        public override float activationThreshold
        {
            get
            {
                return 0f;
            }
        }

        [OnDeserialized]
        internal void Deserialized(StreamingContext context)
        {
            set_tier();
        }

        public virtual void init() { }

        Information info_need;
        
        [JsonIgnore]
        public override float AttenuatedScore
        {
            get
            {
                // The lookup is cached once found; while no Information need exists, the search
                // repeats on every read.
                if(info_need == null)
                    info_need = agent.needs.Find<Information>();
                // An unsatisfied information need lowers the score; for example, score 0.8,
                // inhibition 0.1 and information 0.4 give Attenuate(0.5), or Attenuate(0.567)
                // after a missed flight.
                if (info_need != null && !info_need.satisfied )
                    return Attenuate(score - inhibition - (info_need.AttenuatedScore/(agent.hasMissedFlight ? 3f : 2f)));
                else
                    return Attenuate(score - inhibition);
            }

        }

        public bool isNeedDone(System.Type t)
        {
            int index = includedNeeds.IndexOf(t);
            // Types missing from includedNeeds are never reported done, and SetNeedDone ignores
            // them.
            if (index != -1)
            {
                int mask = (int)Mathf.Pow(2, index);
                return (iterator & mask) == mask;
            }
            else
                return false;
        }

        public void SetNeedDone(System.Type t)
        {
            int index = includedNeeds.IndexOf(t);
            if (index != -1)
            {
                int mask = (int)Mathf.Pow(2, index);

                iterator |= mask;
                set_tier();
            }
        }

        public void set_tier()
        {
            // The bit checked is the entry's running position across all tiers, not its stored
            // value i, so this matches SetNeedDone when the tiers list indices in ascending order
            // from 0. For example, tiers [[0,1],[2]] with iterator 0b011 give tier 1, and 0b111
            // gives tier 2, which equals tiers.Count.
            int index = 0;
            for (int k = 0; k < tiers.Count; k++)
            {
                foreach (int i in tiers[k])
                {
                    int mask = (int)Mathf.Pow(2, index);
                    if ((iterator & mask) != mask)
                    {
                        tier = k;
                        return;
                    }
                    index++;
                }
            }

            // if we get here, every tier is done
            tier = tiers.Count;
        }

        public List<System.Type> NeedTypesInCurrentTier()
        {
            int cur_tier = tier;

            List<System.Type> needs = new List<System.Type>();

            // Once every tier is done, tier equals tiers.Count and the list comes back empty.
            if (cur_tier < tiers.Count)
                foreach (int i in tiers[cur_tier])
                {
                    needs.Add(includedNeeds[i]);
                }

            return needs;
        }
    }
    public class GetBags : Need
    {
        public GetBags(Agent.Passenger agent) : base(agent) {}
    }

    public class LeaveAirport : Need
    {
        public LeaveAirport(Agent.Passenger agent) : base(agent) { }
    }

    public class CheckBags : Need
    {
        public CheckBags(Agent.Passenger agent) : base(agent) { }
    }
    public class Tickets : Need
    {
        public Tickets(Agent.Passenger agent) : base(agent) { }
    }
    [System.Serializable]
    public class Security : Need
    {
        [JsonConstructor]
        private Security() { }

        public Security(Agent.Passenger agent) : base(agent)
        {
            // Fixed start score and zero tick; unlike Hunger or Rest, nothing here is randomised.
            score = 0.5f;
            tick = 0f;
        }

        [JsonIgnore]
        public override int weight
        {
            get
            {
                return 500;
            }
        }

        [JsonIgnore]
        public override bool isPersistent
        {
            get
            {
                return false;
            }
        }
        [JsonIgnore]
        public override float activationThreshold
        {
            get
            {
                // Arrivals get threshold 1, and everyone else gets 0.
                return agent.isArrival ? 1f : 0f;
            }
        }
    }

    public class BoardFlight : Need
    {
        public BoardFlight(Agent.Passenger agent) : base(agent) { }
    }
}
