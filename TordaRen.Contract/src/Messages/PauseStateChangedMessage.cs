/*
 * Message reporting whether pausing is on, with the value set once at construction.
 */
namespace TordaRen.Contract.Messages;

public sealed class PauseStateChangedMessage(bool isPaused)
{
    public bool IsPaused { get; } = isPaused;
}
