/*
 * Holds the asset settings for one research level, which TechTreeLevel reads: name, research time
 * in game minutes, cost, and prerequisite levels and agent types.
 */
using System.Collections.Generic;
using Agent;
using UnityEngine;

public class TechTreeLevelConfig : ScriptableObject {
    public string friendly_name;
    public TechTreeLevel.TechTreeLevels tech_level;
    public int research_gametime_minutes_required;
    [Multiline]
    public string Description;
    public double cost = 2000;
    public List<TechTreeLevel.TechTreeLevels> PreReqTTLs = new List<TechTreeLevel.TechTreeLevels>();
    public List<BaseAgent> PreReqAgentTypes = new List<BaseAgent>();
}
