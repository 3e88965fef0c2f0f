using TordaRen.Common;
using TordaRen.Common.Extensions;
using Microsoft.Extensions.Logging;

namespace TordaRen.Service.Features.Vpn.ConnectionLifecycle.Pause;

/// <summary>
/// Owns the one countdown that resumes a paused tunnel.
///
/// Starting a countdown cancels a still-running one through CancelAndGetFreshToken, so
/// at most one countdown is ever armed.
///
/// The countdown polls a <see cref="DateTime.UtcNow"/> deadline in steps of at most
/// <see cref="PollInterval"/> instead of awaiting one long Delay, so it follows the
/// wall clock.
/// </summary>
internal sealed class PauseAutoResumeTimer(ILogger logger)
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Holds the token of the only armed countdown; Cancel disarms it without arming a new one.
    /// </summary>
    private readonly ExclusiveTokenSource _cts = new();

    public void Cancel() => _cts.Cancel();

    public void Start(TimeSpan duration, string cityCode, Func<CancellationToken, Task> onElapsed)
    {
        var ct = _cts.CancelAndGetFreshToken();
        Run(duration, cityCode, ct, onElapsed).SafeIgnore(logger, LogLevel.Error);
    }

    private async Task Run(TimeSpan duration, string cityCode, CancellationToken ct, Func<CancellationToken, Task> onElapsed)
    {
        // A zero or negative duration skips the loop and resumes right away.
        var deadlineUtc = DateTime.UtcNow + duration;

        try
        {
            TimeSpan remaining;
            while ((remaining = deadlineUtc - DateTime.UtcNow) > TimeSpan.Zero)
            {
                // Example: with 2.4s left the steps are 1s, 1s, then 0.4s.
                var step = remaining < PollInterval ? remaining : PollInterval;
                await Task.Delay(step, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // A cancelled countdown ends silently and never calls onElapsed.
            return;
        }

        logger.LogInformation("Pause duration elapsed for city {CityCode} — auto-resuming", cityCode);
        // The same token is passed on, so a newer Start or a Cancel can also abort a resume that
        // is already in progress.
        await onElapsed(ct);
    }
}
