using UnityEngine;

/// <summary>
/// Something that is put down on a cell and picked up again (supply piles, trash bags). Grab and
/// Drop (ExtensionMethods) take it off and put it on the cell it lies on.
/// </summary>
public interface IStorageMember {
    GameObject gameObject { get; }
    /// <summary>
    /// True while it lies on a cell that holds it.
    /// </summary>
    bool isParked { get; set; }
    void OnSpawn();
    void OnPool();
}
