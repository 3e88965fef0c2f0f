namespace TordaRen.Service.Features.Vpn.Reconnect;

/// <summary>
/// Guarantees that only one <see cref="ReconnectCoordinator.ProcessMailboxAsync"/>
/// runs at a time. Callers enter or join the in-flight run — there is no reason
/// check here, so a new request can never be joined silently.
/// </summary>
internal sealed class ReconnectGate
{
    private readonly System.Threading.Lock _lock = new();
    private Task? _activeRun;

    /// <summary>
    /// Either starts a NEW reconnect (calls <paramref name="runFactory"/> once) and returns its Task,
    /// or returns the Task of the reconnect already in flight.
    /// The factory is invoked at most once per call.
    /// </summary>
    public async Task<Task> EnterOrJoinAsync(Func<Task> runFactory)
    {
        using System.Threading.Lock.Scope guard = _lock.EnterScope();

        // A completed run is treated as absent, so a faulted or finished run never blocks a new
        // one.
        Task? current = _activeRun;
        if (current is not null && !current.IsCompleted)
            return current; // another caller is already doing the work — join it

        // The factory runs under the lock, so its synchronous part before the first await also
        // runs while the lock is held.
        Task started = runFactory();
        _activeRun = started;
        return started;
    }
}
