/*
 * Lets callers share one reconnect run: while the stored task is unfinished, it is returned
 * instead of starting another.
 */
namespace TordaRen.Service.Features.Vpn.ConnectionLifecycle.Reconnect;

internal sealed class ReconnectGate
{
    readonly Lock _lock = new();

    Task? _activeRun;

    public async Task<Task> EnterOrJoinAsync(Func<Task> runFactory)
    {
        using (_lock.EnterScope())
        {
            if (_activeRun is not null && !_activeRun.IsCompleted)
                return _activeRun;

            // The factory is invoked under the lock, so two callers can't both start runs.
            Task run = runFactory();
            _activeRun = run;
            return run;
        }
    }
}
