/*
 * Models an airline as a ScriptableObject asset that keeps an interest score, turns that score
 * into a budget of flight offers, and locks those offers behind tech and object requirements.
 * LoadAll loads the assets from Resources, resets each one with Init, scores it once and registers
 * an hourly rescore. SetInterestLevel blends a spot score taken from yesterday's report with
 * interest values stored in earlier daily reports, then writes the result into today's report so
 * later averages read it back. The interest field then sets nAllowedOffers, which ComputeOffers
 * uses to grow or trim the offers list, and it scales the result of GetPassengerCount.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Agent;
using DG.Tweening;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using Random = UnityEngine.Random;

/// <summary>
/// IsReference makes Newtonsoft give each airline an id and write later occurrences of the same
/// instance as references to that id.
/// </summary>
[JsonObject(IsReference = true)]
public class Airline : ScriptableObject
{
    [Multiline]
    public string  Notes;
    public string  Name;
    /// <summary>
    /// Because this hides the inherited name, code that reaches an Airline through this type gets
    /// the Name field: Find, the interest keys in report data and log text.
    /// </summary>
    public string  name => this.Name;
    [Header("Sprites")]
    public int     SpriteSetIndex;

    public List<GameObject>AircraftFleet = new List<GameObject>();

    public GameObject RandomWeightedAircraft
    {
        get
        {
            // Each aircraft's Capacity is its weight. Null fleet entries are skipped, and a prefab
            // listed twice makes Dictionary.Add throw.
            var wAircraft = new Dictionary<GameObject, int>();
            foreach(var p in this.AircraftFleet)
            {
                if(p != null)
                {
                    wAircraft.Add(p, p.GetComponent<Aircraft>().Capacity);
                }
            }
            return wAircraft.RandomElementByWeight(e => e.Value).Key;
        }
    }

    [Header("Interest Level Config")]
    public List<ConcernSet>          Concerns = new List<ConcernSet>();
    public AnimationCurve            PriceSensitivity;

    [Header("Flight Count Control")]
    public int                       PeakFlightsCount;
    public AnimationCurve            FlightsVsSatisfaction;
    [Header("Income")]
    public double                    Income_NewFlightBonus_PerFlight;

    [Range(0f, 1f)]
    public float          Tolerance;
    [Range(0f, 1f)]
    public float          FirstClassPercentage = .1f;

    /// <summary>
    /// Sets both the look-back window in SetInterestLevel (today plus six earlier days) and the
    /// divisor for the earlier days' weights.
    /// </summary>
    int                   InterestDays         =  7;
    /// <summary>
    /// Written only by SetInterestLevel and Init, and read by GetPassengerCount and nAllowedOffers.
    /// </summary>
    [HideInInspector]
    public float          interest;

    /// <summary>
    /// Pairs each configured concern with its weight and its component score, then averages the
    /// scores by weight. The same concern listed twice makes Add throw.
    /// </summary>
    public float          SpotInterestLevel()
    {
        Dictionary<AirlineConcern, float> weights      = new Dictionary<AirlineConcern, float>();
        var                               interestVec  = new Dictionary<AirlineConcern, float>();

        foreach(var concern in Concerns)
        {
            weights.Add(concern.Concern, concern.Weight);

            if(concern.Concern == AirlineConcern.Price)
            {
                interestVec.Add(concern.Concern, InterestComponent_Price());
            }

            if(concern.Concern == AirlineConcern.PassengerSatisfaction)
            {
                interestVec.Add(concern.Concern, InterestComponent_PassengerSatisfaction());
            }

            if(concern.Concern == AirlineConcern.FlightCancels)
            {
                interestVec.Add(concern.Concern, InterestComponent_FlightCancels());
            }

            if(concern.Concern == AirlineConcern.FlightDelays)
            {
                interestVec.Add(concern.Concern, InterestComponent_FlightDelays());
            }

            if(concern.Concern == AirlineConcern.PaxMissedFlight)
            {
                interestVec.Add(concern.Concern, InterestComponent_PaxMissedFlight());
            }
        }

        // Weights are looked up by concern key, so every entry in interestVec has a matching
        // weight.
        return (float)interestVec.WeightedAverage(x => x.Value, x => weights[x.Key]);
    }

    float     InterestComponent_Price()
    {
        // The curve is read at the current price percentage, and the result is clamped so a curve
        // that goes outside 0..1 can't push the score out of range.
        return Mathf.Clamp01(PriceSensitivity.Evaluate(UIPricing.PricePercentage()));
    }

    float     InterestComponent_PassengerSatisfaction()
    {
        // Day - 1 reads yesterday's report. With no report, as on the first day, this component
        // adds 0.
        var reportdata = Game.current.GetReportData(GameTimer.Day - 1);
        return reportdata == null ? 0f : reportdata.s_sentiment;
    }

    float     InterestComponent_FlightCancels()
    {
        var reportdata = Game.current.GetReportData(GameTimer.Day - 1);
        if(reportdata == null || reportdata.FlightsCount == 0)
        {
            return 0f;
        }
        else
        {
            // Example: 3 cancelled out of 12 flights puts 0.25 into the shared negative-concern
            // curve. Zero flights returns 0 before the division.
            return Game.current.airlineConcernNegative.Evaluate((float)reportdata.FlightsCanceled / (float)reportdata.FlightsCount);
        }
    }
    float     InterestComponent_FlightDelays()
    {
        var reportdata = Game.current.GetReportData(GameTimer.Day - 1);
        if(reportdata == null || reportdata.FlightsCount == 0)
        {
            return 0f;
        }
        else
        {
            // Delays are divided by twice the flight count, so 5 delayed out of 10 flights puts
            // 0.25 into the curve. The 2f makes the division floating-point.
            return Game.current.airlineConcernNegative.Evaluate(reportdata.FlightsDelayed / (reportdata.FlightsCount * 2f));
        }
    }

    float     InterestComponent_PaxMissedFlight()
    {
        var reportdata = Game.current.GetReportData(GameTimer.Day - 1);
        return reportdata == null ? 0f : reportdata.s_boardflight;
    }

    /// <summary>
    /// Keys are day numbers, so today's spot score and each stored earlier value take one slot
    /// each. Days with no report or no entry for this airline are left out.
    /// </summary>
    public void             SetInterestLevel()
    {
        var daily_interests = new Dictionary<int, float>();

        try
        {
            daily_interests.Add(GameTimer.Day, SpotInterestLevel());
            for(int i = 1; i < InterestDays; ++i)
            {
                var reportdata = Game.current.GetReportData(GameTimer.Day - i);
                if(reportdata != null && reportdata.AirlineInterestLevels.ContainsKey(this.name))
                {
                    daily_interests.Add(reportdata.day, reportdata.AirlineInterestLevels[this.name]);
                }
            }


            // Today gets 0.3 and each earlier day gets 0.7 / 7 = 0.1. With all six earlier days
            // present the weights add up to 0.9, and with none present only today's weight is
            // used.
            float today_weight = .3f;
            this.interest = (float)daily_interests.WeightedAverage(x => x.Value, x => x.Key == GameTimer.Day
                                                                                        ? today_weight
                                                                                        : (1f - today_weight) / InterestDays);
        }
        catch(Exception e)
        {
            // Any exception from the scoring or averaging resets interest to 0 rather than
            // stopping the hourly update.
            Debug.LogError("Div0 here: " + e);
            this.interest = 0f;
        }

        // Storing the result under this airline's name in today's report lets tomorrow's run find
        // it through AirlineInterestLevels.
        Game.current.TodaysReportData().AirlineInterestLevels[this.name] = this.interest;
    }

    /// <summary>
    /// Each key serves as the selection weight and its value is the offset returned. So an offset
    /// of 0.5 is picked with weight 0.05, and 0.3 with weight 0.1.
    /// </summary>
    public int             GetPassengerCount(int max)
    {
        var count_var = new Dictionary<float, float>();
        count_var.Add(0.05f, 0.5f);
        count_var.Add(0.1f, 0.3f);
        count_var.Add(0.15f, 0.1f);
        count_var.Add(0.2f, 0.07f);
        count_var.Add(0.25f, 0.03f);

        float offset   = count_var.RandomElementByWeight(e => e.Key).Value;
        // Example: interest 0.6 with offset 0.3 gives a factor between 0.3 and 0.9. The factor is
        // clamped to 0..1 and then multiplied by max, so max 200 gives 60 to 180.
        float variance = Mathf.Clamp01(this.interest + UnityEngine.Random.Range(-offset, offset)) * max;
        // The cast truncates toward zero, so 179.8 becomes 179.
        return (int)variance;
    }

    /// <summary>
    /// Assets already in Game.current.airlines are skipped, so calling this again adds no second
    /// hourly update for them.
    /// </summary>
    public static void      LoadAll()
    {
        var airlines = Resources.LoadAll<Airline>("航线");
        foreach(var al in airlines)
        {
            if(!Game.current.airlines.Contains(al))
            {
                // Init has to come first, since it clears the offers and interest and rebuilds the
                // fleet lookup before the first score is taken.
                al.Init();
                al.SetInterestLevel();
                Game.current.airlines.Add(al);
                GameTimer.instance.HourlyUpdates.Add(new GameTimeIntervalUpdates(() =>
                {
                    al.SetInterestLevel();
                }));
            }
        }
    }

    public static void      SetAllInterestLevels()
    {
        foreach(var al in Game.current.airlines)
        {
            al.SetInterestLevel();
        }
    }

    #region Offers

    [HideInInspector]
    public List<FlightSchema> offers = new List<FlightSchema>();

    public bool             IsAvailable()
    {
        // This check has a side effect: it first adds or removes offers to match nAllowedOffers.
        this.ComputeOffers();
        if(offers.Count == 0)
        {
            return false;
        }

        if(RequiredObjects.Count == 0 && RequiredTechTrees.Count == 0)
        {
            return true;
        }
        foreach(var treeRequirement in RequiredTechTrees)
        {
            if(!TechTreeLevel.TechLevelReached(treeRequirement))
            {
                return false;
            }
        }

        foreach(var required in RequiredObjects)
        {
            PlaceableObject required_obj = required.GetComponent<PlaceableObject>();
            Administrator   required_adm = required.GetComponent<Administrator>();
            if(required_obj != null)
            {
                bool found = false;
                // A required building counts as present when any placed object has the same name
                // as the required prefab. Null entries in the list are skipped.
                foreach(var objects in Game.current.objects)
                {
                    if(objects == null)
                    {
                        continue;
                    }

                    if(required.name == objects.name)
                    {
                        found = true;
                        break;
                    }
                }

                if(!found)
                {
                    return false;
                }
            }

            // A prefab that has both components must pass both checks.
            if(required_adm != null)
            {
                if(Administrator.GetCount(required_adm.name, true) == 0)
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Follows the same checks as IsAvailable and turns each one into a rich-text line, red when
    /// unmet and green when met. It does not call ComputeOffers, so the offer line reflects the
    /// list as it stands now.
    /// </summary>
    public List<string>     FormattedRequirements()
    {
        var ret = new List<string>();
        if(offers.Count == 0)
        {
            ret.Add("<color=red>需要乘客的更多兴趣</color>");
        }
        if(RequiredObjects.Count == 0 && RequiredTechTrees.Count == 0)
        {
            return ret;
        }
        foreach(var treeRequirement in RequiredTechTrees)
        {
            if(!TechTreeLevel.TechLevelReached(treeRequirement))
            {
                ret.Add("<color=red>需要研究" + TechTreeLevel.GetConfig(treeRequirement).friendly_name + "</color>");
            }
            else
            {
                ret.Add("<color=green>需要研究" + TechTreeLevel.GetConfig(treeRequirement).friendly_name + "</color>");
            }
        }
        foreach(var required in RequiredObjects)
        {
            PlaceableObject required_obj = required.GetComponent<PlaceableObject>();
            Administrator   required_adm = required.GetComponent<Administrator>();
            if(required_obj != null)
            {
                bool found = false;
                foreach(var objects in Game.current.objects)
                {
                    if(objects == null)
                    {
                        continue;
                    }

                    if(required.name == objects.name)
                    {
                        found = true;
                        break;
                    }
                }

                if(!found)
                {
                    ret.Add("<color=red>需要" + required.name + "</color>");
                }
                else
                {
                    ret.Add("<color=green>需要" + required.name + "</color>");
                }
            }

            if(required_adm != null)
            {
                if(Administrator.GetCount(required_adm.name, true) == 0)
                {
                    ret.Add("<color=red>需要" + required_adm.name + "</color>");
                }
                else
                {
                    ret.Add("<color=green>需要" + required_adm.name + "</color>");
                }
            }
        }

        return ret;
    }

    public List<FlightSchema> AcceptedOffers  => offers.FindAll(e => e.isAccepted);
    public List<FlightSchema> AvailableOffers => offers.FindAll(e => !e.isAccepted);
    public int                nAcceptedOffers => this.AcceptedOffers.Count;
    public int                nAvailableOffers => this.AvailableOffers.Count;
    public int                nAvailableOffersWeCanAccomodate => this.AvailableOffers.FindAll(e => e.CanBeAccomodated()).Count;
    public int                nAllowedOffers
    {
        get
        {
            // The curve is read at the current interest and then scaled. Example: a curve value of
            // 0.45 with PeakFlightsCount 20 gives 9, and the cast truncates any fraction.
            float satisfaction = this.FlightsVsSatisfaction.Evaluate(this.interest);
            return (int)(satisfaction * this.PeakFlightsCount);
        }
    }

    /// <summary>
    /// This is negative when more offers exist than are allowed, and ComputeOffers reads that as a
    /// count to remove.
    /// </summary>
    public int                nRequiredOffers => nAllowedOffers - offers.Count;

    /// <summary>
    /// Offers that CanBeAccomodated rejects stay available, and the method returns true in every
    /// case.
    /// </summary>
    public bool             AcceptAll()
    {
        foreach(var offer in this.AvailableOffers)
        {
            if(offer.CanBeAccomodated())
            {
                offer.Accept();
            }
        }

        return true;
    }

    /// <summary>
    /// Brings offers.Count to nAllowedOffers, either by appending new FlightSchema instances or by
    /// dropping existing ones.
    /// </summary>
    public void             ComputeOffers()
    {
        var newOffers = nRequiredOffers;
        if(newOffers > 0)
        {
            for(int i = 0; i < newOffers; ++i)
            {
                this.offers.Add(new FlightSchema(this));
            }
        }
        else if(newOffers < 0)
        {
            Debug.LogError($"放弃{-newOffers} offer(s) now for {name}" +
                           $" || Total Offers: {offers.Count}, Total Accepted: {offers.Where(e => e.isAccepted).Count()}" +
                           $", should have: {nAllowedOffers} max.  ");
            // Ordering by isAccepted puts unaccepted offers first, since false sorts before true.
            // Example: 8 offers with 5 allowed drops the first three, and accepted offers go only
            // if there are too few unaccepted ones.
            foreach(var o in offers.OrderBy(e => e.isAccepted))
            {
                if(o.isAccepted)
                {
                    // An accepted offer is terminated before it leaves the list.
                    o.Terminate();
                }

                this.offers.Remove(o);
                newOffers++;

                if(newOffers >= 0)
                {
                    break;
                }
            }
        }
    }

    #endregion

    /// <summary>
    /// Resets the runtime state kept on the asset and rebuilds the lookup from prefab name to
    /// Aircraft. When two prefabs share a name, the later one wins.
    /// </summary>
    void Init()
    {
        offers.Clear();
        interest = 0;
        fleet.Clear();
        foreach(var o in AircraftFleet)
        {
            if(o != null)
            {
                fleet[o.name] = o.GetComponent<Aircraft>();
            }
        }
    }

    public List<TechTreeLevel.TechTreeLevels> RequiredTechTrees = new List<TechTreeLevel.TechTreeLevels>();
    public List<GameObject> RequiredObjects = new List<GameObject>();

    [HideInInspector]
    public int              resolutionMinutes = 15;

    [HideInInspector]
    Dictionary<string, Aircraft> fleet             = new Dictionary<string, Aircraft>();

    /// <summary>
    /// Returns null for a null name or a name missing from the fleet built by Init, and logs the
    /// fleet size.
    /// </summary>
    public Aircraft         GetAircraftResource(string name)
    {
        if(name != null && fleet.ContainsKey(name))
        {
            return fleet[name];
        }

        Debug.Log("Cannot find aircraft resource: " + name + " || " + fleet.Count);
        return null;
    }

    /// <summary>
    /// Linear search that returns the first airline whose Name equals needle, or null when none
    /// matches.
    /// </summary>
    public static Airline   Find(string needle)
    {
        foreach(var al in Game.current.airlines)
        {
            if(al.name == needle)
            {
                return al;
            }
        }

        return null;
    }

    /// <summary>
    /// Serializable so the weight for each concern can be set in the inspector.
    /// </summary>
    [Serializable]
    public class ConcernSet
    {
        public AirlineConcern Concern;

        [Range(0f, 1f)]
        public float          Weight;

        /// <summary>
        /// Gives the display label for the concern, and an empty string for any value not listed.
        /// </summary>
        public string         ConcernString()
        {
            switch(this.Concern)
            {
                case AirlineConcern.FlightCancels: return "航班取消";
                case AirlineConcern.FlightDelays: return "航班延误";
                case AirlineConcern.PassengerSatisfaction: return "乘客满意度";
                case AirlineConcern.PaxMissedFlight: return "乘客错过航班";
                case AirlineConcern.Price: return "机场 & 跑道使用价格";
                default: return string.Empty;
            }
        }
    }

    /// <summary>
    /// Each value has a matching component method in SpotInterestLevel.
    /// </summary>
    public enum AirlineConcern {PassengerSatisfaction, Price, PaxMissedFlight, FlightDelays, FlightCancels}
}
