using TordaRen.Common.Extensions;
using Microsoft.Extensions.Logging;

namespace TordaRen.Service.Features.Vpn.Reconnect;

/// <summary>
/// Coordinates VPN reconnection to prevent concurrent/conflicting reconnect operations.
/// Acts as a gatekeeper that ensures only one reconnection runs at a time.
/// Uses mailbox pattern to merge multiple reconnect requests into a single procedure
/// with the highest-priority reason.
/// Debounces incoming requests (2s) before executing to merge concurrent signals.
/// </summary>
internal sealed class ReconnectCoordinator
{
    private static readonly TimeSpan DebounceInterval = TimeSpan.FromSeconds(2);

    private ILogger _logger;
    private readonly ReconnectMailbox _mailbox;
    private readonly ReconnectGate _gate;

    /// <summary>
    /// Generation counter for debouncing. Incremented on each scheduling (and on reset) so later callers
    /// can cancel earlier debouncing timers. Only the latest caller triggers execution.
    /// </summary>
    private int _debounceGeneration;

    /// <summary>
    /// Initializes the coordinator.
    /// </summary>
    public ReconnectCoordinator(ILogger logger)
    {
        _logger = logger;
        _mailbox = new ReconnectMailbox();
        _gate = new ReconnectGate();
    }

    /// <summary>
    /// Request a reconnection and schedule it with debouncing.
    /// When multiple signals arrive within the debounce window, the latest caller's
    /// procedure runs with the merged (highest-priority) reason.
    ///
    /// Use this for network-change and IP-change scenarios (many concurrent signals).
    /// Immediate reconnects (UI, IpcCommand) should call RunAsync instead.
    /// </summary>
    /// <param name="reason">Why the reconnection is needed.</param>
    /// <param name="procedure">The reconnection logic to execute.</param>
    /// <param name="ct">Cancellation token.</param>
    public void Request(ReconnectReason reason, ReconnectProcedure procedure, CancellationToken ct)
    {
        _logger.LogInformation("Reconnect requested: {Reason}", reason);
        _mailbox.Post(reason);
        // Fire-and-forget: the caller returns at once, and faults from the scheduled drain are
        // logged instead of surfacing here.
        _ = ScheduleWithDebounceAsync(procedure, ct).SafeIgnore(_logger, LogLevel.Error);
    }

    /// <summary>
    /// Execute a reconnection immediately, bypassing the debounce window.
    /// Use this for user-initiated reconnects (UI, IpcCommand) where latency matters.
    /// Still uses the mailbox so a concurrent Request() from a background event
    /// gets its reason merged into the same reconnect.
    /// </summary>
    /// <param name="reason">Why the reconnection is needed.</param>
    /// <param name="procedure">The reconnection logic to execute.</param>
    /// <param name="ct">Cancellation token.</param>
    public async Task RunAsync(ReconnectReason reason, ReconnectProcedure procedure, CancellationToken ct)
    {
        // Posting before draining lets a reason already waiting from Request() merge with this one
        // into a single run.
        _mailbox.Post(reason);
        await DrainMailboxAsync(procedure, ct);
    }

    /// <summary>
    /// Clear pending requests without blocking.
    /// Used when disconnecting to prevent future reconnect attempts,
    /// and when connection changes so a new coordinator handles the new lifecycle.
    /// </summary>
    public void Reset()
    {
        // Bumping the generation makes every pending debounce timer find a stale value and skip
        // its drain, even if a reason is posted again before it wakes.
        Interlocked.Increment(ref _debounceGeneration);
        _mailbox.Clear();
    }

    /// <summary>
    /// Wait for debounce interval, then drain the mailbox.
    /// If another call to Request() comes in during the debounce window,
    /// the generation counter increments and this execution is skipped —
    /// the later caller will schedule its own execution with the merged reason.
    /// </summary>
    private async Task ScheduleWithDebounceAsync(ReconnectProcedure procedure, CancellationToken ct)
    {
        // Each call takes a new generation; only the call whose generation is still current after
        // the delay drains, so a burst of requests within 2 s yields one drain, by the last
        // caller.
        int generation = Interlocked.Increment(ref _debounceGeneration);

        try
        {
            // Cancellation during the wait ends this attempt quietly; the posted reason stays in
            // the mailbox for a later drain or a Reset.
            await Task.Delay(DebounceInterval, ct);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // If another Request() came in during the debounce window, generation changed — skip
        if (Volatile.Read(ref _debounceGeneration) != generation) return;

        await DrainMailboxAsync(procedure, ct);
    }

    /// <summary>
    /// Drain all pending reconnect requests from the mailbox.
    /// Enters or joins the gate — if a reconnect is already running, returns it.
    /// Otherwise starts a new ProcessMailboxAsync run.
    /// </summary>
    private async Task DrainMailboxAsync(ReconnectProcedure procedure, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && _mailbox.HasPending)
        {
            // If a run is already in flight this returns that run, whose procedure may not yet
            // have seen the reason posted by this caller.
            Task run = await _gate.EnterOrJoinAsync(() => ProcessMailboxAsync(procedure, ct));
            // Wait for the returned run to finish, then check if more was queued.
            // This ensures all pending reasons are eventually processed —
            // if a new signal arrived while we were waiting, HasPending will be true
            // and we'll loop to start a new reconnect (or join one that started in the meantime).
            await run;
        }
    }

    /// <summary>
    /// Consume mailbox entries one at a time and run the procedure for each.
    /// </summary>
    private async Task ProcessMailboxAsync(ReconnectProcedure procedure, CancellationToken ct)
    {
        try
        {
            // Consumption happens one slot at a time, so a reason posted while the procedure runs
            // is picked up on the next pass of this same loop.
            while (!ct.IsCancellationRequested && _mailbox.TryConsume(out ReconnectReason reason))
            {
                await procedure(reason, ct);
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Reconnect cancelled");
        }
    }
}
