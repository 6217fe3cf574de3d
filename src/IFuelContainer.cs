using UnityEngine;

/// <summary>
/// Holds fuel that FuelTank.Transfer moves from one container to another.
/// </summary>
public interface IFuelContainer {
    GameObject gameObject { get; }
    float FuelLevel { get; }
    void increment(float amount);
    void decrement(float amount);
    /// <summary>
    /// Told when a transfer to or from this container has ended.
    /// </summary>
    void fuel_transfer_done();
}
