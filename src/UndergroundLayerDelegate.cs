/// <summary>
/// Called by UndergroundLayer when the underground view is switched on or off.
/// </summary>
public delegate void UndergroundLayerDelegate(bool isActive);
