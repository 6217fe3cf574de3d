using UnityEngine;

/// <summary>
/// Data asset under Resources/AttenuationCurves, keyed in Game.attenuationCurves by its asset
/// name. A need maps its raw 0..1 score through the curve before it is compared or averaged.
/// </summary>
public class AttenuationCurve : ScriptableObject
{
    public AnimationCurve curve;
}
