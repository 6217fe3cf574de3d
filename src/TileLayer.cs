using UnityEngine;

/// <summary>
/// A grid of tiles that can be asked what stands at a cell; the map's layers (GameMapLayer) are
/// tile layers.
/// </summary>
public abstract class TileLayer
{
    /// <summary>
    /// The tile at the game coordinates, or null when the cell is empty or off the map.
    /// </summary>
    public abstract GameTile GetTileAt(Vector2 coord);
}
