/// <summary>
/// The coarse search of the walking pathfinder: over the map's sectors (TileCache) rather than its
/// cells. Pathfinder holds one next to its cell search.
/// </summary>
public class AstarSectors
{
}
