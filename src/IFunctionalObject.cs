using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// An object that can be set up wrongly; FunctionalErrors says why it does not work.
/// </summary>
public interface IFunctionalObject {
    GameObject gameObject { get; }
    List<string> FunctionalErrors { get; }
    /// <summary>
    /// Uses the last result unless realtime asks for the checks to run again.
    /// </summary>
    bool IsFunctional(bool realtime = false);
}
