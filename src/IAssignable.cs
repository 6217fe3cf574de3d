using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// An object the player can assign to others (desks to gates, queues to desks, ...). See
/// AssignableObjectManager.
/// </summary>
public interface IAssignable {
    GameObject gameObject { get; }
    string Name { get; }
    /// <summary>
    /// Told when an assignment to other is made (created) or removed.
    /// </summary>
    void OnAssignment(IAssignable other, bool created = true);
    /// <summary>
    /// The types this object may be assigned to.
    /// </summary>
    List<Type> AssignableTo();
}
