/*
 * Funnels reconnect requests into a mailbox that keeps the highest-ranked pending reason, then
 * runs the attempts through a gate and a retry policy. Request debounces for two seconds, and only
 * the newest request's timer drains the mailbox. RunAsync drains at once. Reset voids pending
 * timers and empties the mailbox.
 */
using TordaRen.Common.Network;

namespace TordaRen.Service.Features.Vpn.ConnectionLifecycle.Reconnect;

/// <summary>
///     Ensures only a single reconnect attempt runs at a time, regardless of callers.
///     Concurrent calls never race against each other — the second caller simply waits for
///     the attempt in flight.
/// </summary>
internal sealed class ReconnectCoordinator
{
    private static readonly TimeSpan DebounceInterval = TimeSpan.FromSeconds(2);

    private readonly ReconnectMailbox _mailbox;
    private readonly ReconnectGate _gate;
    private readonly ReconnectRetryPolicy _retryPolicy;

    private Microsoft.Extensions.Logging.ILogger _logger;
    private int _debounceGeneration;

    public ReconnectCoordinator(
        Microsoft.Extensions.Logging.ILogger logger,
        IInternetConnectivityChecker connectivityChecker)
    {
        _logger = logger;
        _mailbox = new ReconnectMailbox();
        _gate = new ReconnectGate();
        _retryPolicy = new ReconnectRetryPolicy(_logger, connectivityChecker);
    }

    public void Request(ReconnectReason reason, ReconnectAttempt attempt, CancellationToken ct)
    {
        Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(this._logger, "Reconnect requested: {Reason}", new object[] { reason });
        _mailbox.Post(reason);
        // The debounce task is not awaited, so Request returns right after posting.
        _ = this.ScheduleWithDebounceAsync(attempt, ct);
    }

    public async Task RunAsync(ReconnectReason reason, ReconnectAttempt attempt, CancellationToken ct)
    {
        _mailbox.Post(reason);
        await DrainMailboxAsync(attempt, ct);
    }

    public void Reset()
    {
        // Bumping the generation makes any waiting debounce timer see a mismatch and return
        // without draining.
        Interlocked.Increment(ref _debounceGeneration);
        _mailbox.Clear();
    }

    private async Task ScheduleWithDebounceAsync(ReconnectAttempt attempt, CancellationToken ct)
    {
        // Each call takes a new generation. For example, requests at 0s and 1s get generations 1
        // and 2, and only the second drains, at 3s.
        var generation = Interlocked.Increment(ref _debounceGeneration);
        try
        {
            await Task.Delay(DebounceInterval, ct);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        if (Volatile.Read(in _debounceGeneration) != generation)
        {
            return;
        }

        await this.DrainMailboxAsync(attempt, ct);
    }

    private async Task DrainMailboxAsync(ReconnectAttempt attempt, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && _mailbox.HasPending)
        {
            // The outer await gets the processing task from the gate, and the inner await waits
            // for it to finish. The loop then checks the mailbox again, so a reason left pending
            // after the run is still handled.
            await await _gate.EnterOrJoinAsync(() => this.ProcessMailboxAsync(attempt, ct));
        }
    }

    private async Task ProcessMailboxAsync(ReconnectAttempt attempt, CancellationToken ct)
    {
        try
        {
            // Consuming resets the mailbox to None, so a reason posted mid-attempt becomes the
            // next iteration's reason.
            while (_mailbox.TryConsume(out var reason))
            {
                await _retryPolicy.ExecuteWithRetryAsync(reason, attempt, ct);
            }
        }
        catch (OperationCanceledException)
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(this._logger, "Reconnect cancelled", Array.Empty<object>());
        }
    }
}
