/// <summary>
/// A message broadcast by the game, an agent or a smart object to whoever listens.
/// </summary>
public delegate void GameEvent(object sender, string message, object context);
