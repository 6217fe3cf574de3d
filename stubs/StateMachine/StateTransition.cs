// Stands in for MonsterLove.StateMachine's StateTransition: how a state change meets a transition that is
// still running.
namespace MonsterLove.StateMachine
{
    public enum StateTransition
    {
        // Waits until the running Enter/Exit coroutine has finished, then changes state.
        Safe,
        // Stops the running Enter/Exit coroutine and changes state at once.
        Overwrite,
    }
}
