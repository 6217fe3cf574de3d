/*
 * Personality variant that uses the game's "BladderHeavy" attenuation curve for the bladder need
 * and defers to the base for every other need type.
 */
using UnityEngine;

public class BladderHeavyTestPersonality : Personality
{   
    public BladderHeavyTestPersonality()
    {
    }
    
    // override GetCurve() to use heavy bladder curve
    public override AttenuationCurve GetCurve(System.Type type)
    {
        if(type == typeof(Needs.Bladder))
        {
            return Game.current.attenuationCurves["BladderHeavy"];
        }
        return base.GetCurve(type);
    }
}
