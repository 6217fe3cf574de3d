/// <summary>
/// The cost of walking through a cell, from the cell's raw walkable value.
/// </summary>
public static class CostHelper {
    /// <summary>
    /// The raw value times the multiplier; a cell that cannot be walked on (0 or less) costs
    /// infinity.
    /// </summary>
    public static float Cost(float walkable, float multiplier) {
        return walkable > 0 ? walkable * multiplier : float.PositiveInfinity;
    }
}
