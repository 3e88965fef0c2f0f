/*
 * Exposes a cancellation token and one call that cancels and resets it.
 */
namespace TordaRen.Core.Interfaces.Connections;

public interface ICancellationService
{
    CancellationToken Token { get; }
    void CancelAndReset();
}
