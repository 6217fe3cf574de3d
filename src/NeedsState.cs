using Agent;

/// <summary>
/// Named states that the needs of a passenger can ask for.
/// </summary>
public static class NeedsState {
    /// <summary>
    /// No need asks for anything (NeedManager.desiredState is None).
    /// </summary>
    public const BaseAgent.State Bored = BaseAgent.State.None;
}
