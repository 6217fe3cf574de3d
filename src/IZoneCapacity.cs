/// <summary>
/// A zone whose cells hold a limited number of things.
/// </summary>
public interface IZoneCapacity {
    Zone self { get; }
    int Capacity { get; }
    int nUsed { get; }
    int nAvailable { get; }
}
