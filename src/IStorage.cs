using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A placed object that holds storage members (piles, bags) on the cells it covers.
/// </summary>
public interface IStorage {
    GameObject gameObject { get; }
    int Capacity { get; }
    int nUsed { get; }
    List<IStorageMember> parts { get; }
    /// <summary>
    /// Rebuilds the parts from the cells and shows how full the storage is.
    /// </summary>
    void ShowCorrectSprite();
    void OnConstructionComplete();
}
