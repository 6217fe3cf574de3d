/// <summary>
/// Airport-wide names.
/// </summary>
public static class Airport {
    /// <summary>
    /// The sizes of gates and of the aircraft they take.
    /// </summary>
    public static class Size {
        public const AircraftGate.GateSize Large = AircraftGate.GateSize.Large;
    }
}
