/// <summary>
/// A callback GameTimer runs every game hour, at noon or at midnight.
/// </summary>
public delegate void GameTimeIntervalUpdates();
