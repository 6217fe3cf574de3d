/*
 * Holds the research levels a game object needs and checks them against TechTreeLevel. It gives
 * either a yes/no answer or one message per level not yet reached.
 */
using System.Collections.Generic;
using UnityEngine;
using json = Newtonsoft.Json.Linq;

public class TechTreeRequirements : MonoBehaviour {
    public List<TechTreeLevel.TechTreeLevels> RequiredLevels = new List<TechTreeLevel.TechTreeLevels>();
    
    /// <summary>
    /// Returns false at the first level not reached; an empty list passes.
    /// </summary>
    public bool MeetsTechRequirements() {
        foreach(var ttl in RequiredLevels) {
            if (!TechTreeLevel.TechLevelReached(ttl)) {
                return false;
            }
        }
        return true;
    }
    
    public List<string> Errors() {
        List<string> errors = new List<string>();
        foreach(var ttl in RequiredLevels) {
            if (!TechTreeLevel.TechLevelReached(ttl)) {
                errors.Add("Must Research " + TechTreeLevel.TechLevelPrettyName(ttl));
            }
        }
        return errors;
    }
	/// <summary>
	/// Builds the same message for a single level without a component; the list is empty when the
	/// level is reached.
	/// </summary>
	public static List<string> Errors(TechTreeLevel.TechTreeLevels ttl) {
		List<string> errors = new List<string>();
		if (!TechTreeLevel.TechLevelReached(ttl)) {
			errors.Add("Must Research " + TechTreeLevel.TechLevelPrettyName(ttl));
		}
		return errors;
	}
}
