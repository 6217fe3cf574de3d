/// <summary>
/// The floor levels of a cell, as indices into GameMap.layers: Floor0 is the ground (grass,
/// tarmac), Floor1 the walls and fences above it, Floor2 the indoor floor.
/// </summary>
public enum GameLayer
{
    Floor0 = 0, // GameMapLayer.BASE
    Floor1 = 2, // GameMapLayer.WALLS
    Floor2 = 1, // GameMapLayer.INDOORS
}
