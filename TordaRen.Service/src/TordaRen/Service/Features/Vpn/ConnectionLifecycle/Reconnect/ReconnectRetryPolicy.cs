/*
 * Repeats one reconnect attempt until it succeeds or is cancelled, with no cap on the number of
 * tries. From the second try on, it first waits for the network, with a one-minute timeout, and
 * moves the strategy to its retry form.
 */
using TordaRen.Common.Network;

namespace TordaRen.Service.Features.Vpn.ConnectionLifecycle.Reconnect;

/// <summary>
///     Owns the retry loop for a reconnect: how long to wait between attempts, and how long
///     to wait for internet to come back before retrying. Independent of mailbox/gate/debounce
///     state, which live in <see cref="ReconnectCoordinator" />.
/// </summary>
internal sealed class ReconnectRetryPolicy
{
    private static readonly TimeSpan InternetWaitTimeout = TimeSpan.FromMinutes(1);

    private static readonly TimeSpan[] Backoff =
    [
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(15),
        TimeSpan.FromSeconds(30),
    ];

    private Microsoft.Extensions.Logging.ILogger _logger;
    private IInternetConnectivityChecker _connectivityChecker;

    public ReconnectRetryPolicy(
        Microsoft.Extensions.Logging.ILogger logger,
        IInternetConnectivityChecker connectivityChecker)
    {
        _logger = logger;
        _connectivityChecker = connectivityChecker;
    }

    public async Task ExecuteWithRetryAsync(
        ReconnectReason reason,
        ReconnectAttempt attempt,
        CancellationToken ct)
    {
        var strategy = ReconnectStrategy.FromReason(reason);
        var attemptNumber = 1;

        while (true)
        {
            try
            {
                if (attemptNumber > 1)
                {
                    // A non-cancellation failure while waiting for the network is handled like a
                    // failed attempt and backs off too.
                    await _connectivityChecker.WaitForNetworkAsync(InternetWaitTimeout, ct);
                    // ForRetry is applied to the current strategy on each retry, so the retry
                    // forms build on one another.
                    strategy = strategy.ForRetry();
                }

                await attempt(reason, strategy, attemptNumber, ct);
                break;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown rather than retried, which ends the loop for the
                // caller.
                throw;
            }
            catch (Exception ex)
            {
                // The index is capped at the last entry. Failures 1, 2, 3 and 4 wait 2, 5, 15 and
                // 30 seconds, and every later failure waits 30 seconds.
                var delay = Backoff[Math.Min(attemptNumber - 1, Backoff.Length - 1)];
                Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(_logger, ex, "Reconnect attempt {Attempt} failed — retrying in {Delay}s", new object[] { attemptNumber, (int)delay.TotalSeconds });
                await Task.Delay(delay, ct);
            }

            attemptNumber++;
        }
    }
}
