namespace CooperativeAstar
{
    /// <summary>
    /// The compass direction a vehicle faces on the road graph: North is +y, East is +x.
    /// </summary>
    public enum CellDirection
    {
        None,
        North,
        East,
        South,
        West,
    }
}
