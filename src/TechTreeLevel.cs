/*
 * Holds one research item's progress and stored status, with its fixed settings read from a
 * TechTreeLevelConfig asset. Status reads Unavailable while prerequisites are unmet: each listed
 * agent type needs a nonzero count, and each prerequisite level must be Completed. A level already
 * Completed is exempt. BeginResearch puts an Available level on the shared ResearchQueue.
 * Update_All_InProgress advances only the head of the queue and dequeues it once it completes, so
 * levels are researched one at a time in queue order. After JSON loading, config is looked up
 * again from the assets by tech_level.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Agent;
using Newtonsoft.Json;
using UnityEngine;

[System.Serializable]
[JsonObject(IsReference = true)]
public class TechTreeLevel
{
    public enum TechLevelStatus
    {
        Unavailable,
        Available,
        Queued,
        InProgress,
        Completed
    }

    public enum TechTreeLevels
    {
        Finance,
        LowerTaxes,
        BankLoans,
        Operations,
        RoadBuilding,
        MultiLaneAccess,
        UpgradedBuses,
        Pricing
    }

    /// <summary>
    /// Not saved with the game; OnDeserialization reloads it from the assets.
    /// </summary>
    [System.NonSerialized]
    public TechTreeLevelConfig config;

    [JsonProperty]
    public TechTreeLevels tech_level;

    [JsonProperty]
    private float research_seconds_progressed;

    /// <summary>
    /// Stored status. The Status property can still report Unavailable over this value when
    /// prerequisites fail.
    /// </summary>
    [JsonProperty]
    private TechLevelStatus _status = TechLevelStatus.Available;

    /// <summary>
    /// Used by Json.NET. It leaves config null until the OnDeserialized hook runs.
    /// </summary>
    [Newtonsoft.Json.JsonConstructor]
    private TechTreeLevel()
    {
    }

    public TechTreeLevel(TechTreeLevelConfig ttlc)
    {
        tech_level = ttlc.tech_level;
        config = ttlc;
    }

    public static Queue<TechTreeLevel> ResearchQueue => Game.current.TechTreeLevel_ResearchQueue;

    /// <summary>
    /// True only if a level on the current map has this enum value and its Status reads Completed.
    /// </summary>
    public static bool TechLevelReached(TechTreeLevel.TechTreeLevels level)
    {
        foreach (TechTreeLevel level2 in Game.current.Map().TechTreeLevels)
        {
            if (level2.tech_level == level && level2.Status == TechLevelStatus.Completed)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns an empty string when the map has no level for this enum value.
    /// </summary>
    public static string TechLevelPrettyName(TechTreeLevel.TechTreeLevels level)
    {
        foreach (TechTreeLevel level2 in Game.current.Map().TechTreeLevels)
        {
            if (level2.tech_level == level)
            {
                return level2.config.friendly_name;
            }
        }
        
        return string.Empty;
    }

    [JsonIgnore]
    public float CompletionPercent
    {
        get
        {
            // Seconds divided by 60 give minutes, which are divided by the required minutes and
            // clamped. Example: 900 s against 30 required minutes gives 15/30 = 0.5. Queued and
            // Available levels read 0.
            if (Status == TechLevelStatus.Completed)
            {
                return 1.0f;
            }
            else if (Status == TechLevelStatus.InProgress)
            {
                return Mathf.Clamp01((research_seconds_progressed / 60.0f) / config.research_gametime_minutes_required);
            }

            return 0.0f;
        }
    }

    [JsonIgnore]
    public TechLevelStatus Status
    {
        get
        {
            // IsAvailable returns true for Completed levels, so a completed level keeps reading
            // Completed even if its prerequisites later fail.
            if (IsAvailable())
            {
                return _status;
            }
            else
            {
                return TechLevelStatus.Unavailable;
            }
        }
    }

    /// <summary>
    /// Empty prerequisite lists pass. Each agent type must have a nonzero Administrator.GetCount
    /// with the flag set to true, and each prerequisite level must be Completed.
    /// </summary>
    public bool IsAvailable()
    {
        if (_status == TechLevelStatus.Completed)
        {
            return true;
        }

        if (config.PreReqAgentTypes.Count > 0)
        {
            foreach (BaseAgent agent in config.PreReqAgentTypes)
            {
                if (Administrator.GetCount(agent.name, true) == 0)
                {
                    return false;
                }
            }
        }

        if (config.PreReqTTLs.Count > 0)
        {
            foreach (TechTreeLevels ttl in config.PreReqTTLs)
            {
                if (!TechLevelReached(ttl))
                {
                    return false;
                }
            }
        }

        return true;
    }

    public string FormattedRequirements()
    {
        // Starts from the locked heading and appends one line for each unmet requirement. An agent
        // type can add two lines, one for each GetCount flag.
        string retVal = "<size=18><color=red>锁定</color></size>";

        if (config.PreReqAgentTypes.Count > 0)
        {
            foreach (BaseAgent agent in config.PreReqAgentTypes)
            {
                if (Administrator.GetCount(agent.name, false) == 0)
                {
                    retVal += "\n<color=red>   * Requires a " + agent.name + ".</color>";
                }

                if (Administrator.GetCount(agent.name, true) == 0)
                {
                    retVal += "\n<color=red>   *" + agent.name + "需要官员才能研究。</color>";
                }
            }
        }

        if (config.PreReqTTLs.Count > 0)
        {
            foreach (TechTreeLevels ttl in config.PreReqTTLs)
            {
                if (!TechLevelReached(ttl))
                {
                    retVal += "\n<color=red>   *需要研究" + TechLevelPrettyName(ttl) + ".</color>";
                }
            }
        }

        return retVal;
    }

    public bool BeginResearch()
    {
        // Only an Available level can be queued. Queuing sets Queued, so a second call returns
        // false and the level never enters the queue twice.
        if (Status != TechLevelStatus.Available)
        {
            return false;
        }

        bool enough_money = true;

        if (enough_money)
        {
            _status = TechLevelStatus.Queued;
            ResearchQueue.Enqueue(this);
        }

        return true;
    }

    /// <summary>
    /// Called only for the head of the queue. Completion needs the seconds to strictly exceed the
    /// required minutes times 60. Example: with 30 minutes required, exactly 1800 s is not enough,
    /// and the next tick completes it.
    /// </summary>
    public void Update_InProgress(float delta_gametime)
    {
        _status = TechLevelStatus.InProgress;
        research_seconds_progressed += delta_gametime;

        if (config.research_gametime_minutes_required * 60 < research_seconds_progressed)
        {
            _status = TechLevelStatus.Completed;
            OnComplete();
        }
    }

    /// <summary>
    /// Only these two levels change Spawner when they complete. Other levels, such as Pricing in
    /// UIPricing, take effect where TechLevelReached is checked.
    /// </summary>
    private void OnComplete()
    {
        switch (tech_level)
        {
            case TechTreeLevels.MultiLaneAccess:
                Spawner.instance.tech_nSpawnNodes = 2;
                Spawner.instance.tech_nDespawnNodes = 2;
                Spawner.instance.Redraw();
                break;
            case TechTreeLevels.UpgradedBuses:
                Spawner.instance.tech_nBuses = 2;
                Spawner.instance.tech_busCapacity = 200;
                break;
        }
    }

    private string TimeRequired()
    {
        // Under 60 minutes the time shows as minutes; otherwise it shows as hours rounded to two
        // decimals. Example: 90 minutes becomes 1.5.
        if (((float) config.research_gametime_minutes_required) / 60 < 1)
        {
            return config.research_gametime_minutes_required + "分钟";
        }
        else
        {
            return System.Math.Round(((float) config.research_gametime_minutes_required) / 60, 2) + "小时";
        }
    }
    
    public string StatusDescriptor()
    {
        string retVal = string.Empty;
        if (Status == TechTreeLevel.TechLevelStatus.Queued)
        {
            retVal = "已加入研究队列";
        }
        else if (Status == TechTreeLevel.TechLevelStatus.InProgress)
        {
            retVal = "研究进行中。" + Mathf.RoundToInt(this.CompletionPercent * 100f) + "%";
        }
        else if (Status == TechTreeLevel.TechLevelStatus.Unavailable)
        {
            retVal = "不可用。条件未达到。";
        }
        else if (Status == TechTreeLevel.TechLevelStatus.Available)
        {
            // An Available level is shown as unaffordable when its cost exceeds the current
            // balance. A Completed level falls through to Status.ToString().
            if (config.cost > Game.current._money.current_balance)
            {
                retVal = "不可用。  <color=red>$" + string.Format("{0:0,0}", config.cost) + "</color> / " + TimeRequired() +  " required";
            }
            else
            {
                retVal = "Available.  $" + string.Format("{0:0,0}", config.cost) + " / " + TimeRequired() +  " required";
            }
        }
        else
        {
            retVal = Status.ToString();
        }

        return retVal;
    }

    public static void Update_All_InProgress(float delta_gametime)
    {
        if (ResearchQueue.Count == 0)
        {
            return;
        }

        // Peek leaves the level at the head while it is researched, and it is dequeued only once
        // it reads Completed.
        TechTreeLevel tech = ResearchQueue.Peek();
        tech.Update_InProgress(delta_gametime);
        if (tech.Status == TechTreeLevel.TechLevelStatus.Completed)
        {
            ResearchQueue.Dequeue();
        }
    }

    public static TechTreeLevelConfig GetConfig(TechTreeLevel.TechTreeLevels needle)
    {
        // Loads every config asset from Resources on each call and returns null if none matches.
        foreach (TechTreeLevelConfig ttlc in
            Resources.LoadAll<TechTreeLevelConfig>("TechTreeLevels/"))
        {
            if (ttlc.tech_level == needle)
            {
                return ttlc;
            }
        }

        return null;
    }

    public static bool AlreadyExists(TechTreeLevel.TechTreeLevels level)
    {
        foreach (TechTreeLevel tech in Game.current.Map().TechTreeLevels)
        {
            if (tech.tech_level == level)
            {
                return true;
            }
        }

        return false;
    }

    public static void LoadAll()
    {
        // LOAD DEFAULT TECH TREE CONFIGS
        foreach (TechTreeLevelConfig ttlc in
            Resources.LoadAll<TechTreeLevelConfig>("TechTreeLevels/"))
        {
            // Levels already on the map are skipped, so running this after a save is loaded keeps
            // the saved progress.
            if (!AlreadyExists(ttlc.tech_level))
            {
                Game.current.Map().TechTreeLevels.Add(new TechTreeLevel(ttlc));
            }
        }
    }

    public static void DestroyAll()
    {
        ResearchQueue.Clear();
        Game.current.Map().TechTreeLevels.Clear();
    }

    [OnDeserialized]
    internal  void OnDeserialization(StreamingContext context)
    {
        // If no asset matches tech_level, config stays null.
        config = TechTreeLevel.GetConfig(this.tech_level);
    }
}
