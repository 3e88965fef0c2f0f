/*
 * Holds one shared cancellation token source. CancelAndReset cancels every operation holding the
 * current Token, then swaps in a fresh source so later Token reads start uncancelled.
 */
using TordaRen.Core.Interfaces.Connections;

namespace TordaRen.Infrastructure.Services.Connections;

public class CancellationService : ICancellationService
{
    private CancellationTokenSource _cts = new();

    public CancellationToken Token => _cts.Token;

    public void CancelAndReset()
    {
        if (!_cts.IsCancellationRequested)
        {
            _cts.Cancel();
            _cts.Dispose();
            _cts = new CancellationTokenSource();
        }
    }
}
