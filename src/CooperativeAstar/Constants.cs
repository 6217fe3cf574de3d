namespace CooperativeAstar
{
    /// <summary>
    /// Shared constants of the road and airfield pathfinding, imported as the alias C.
    /// </summary>
    public static class Constants
    {
    }
}
