/*
 * Readiness means the connection service has settled and then the tunnel adapter has been ensured,
 * in that order, run off the caller's thread through Task.Run.
 */
using System.Diagnostics;
using TordaRen.Common.Extensions;
using TordaRen.Service.Features.Vpn.Abstractions;
using TordaRen.Wintun;
using Microsoft.Extensions.Logging;

namespace TordaRen.Service.Features.Vpn.ConnectionLifecycle;

/// <summary>
/// Answers the app's pre-flight readiness question.
/// Concurrent callers share one in-flight preparation; a call arriving after it has
/// completed starts a new one.
/// </summary>
internal sealed class VpnConnectionReadiness(
    IWintunAdapterManager adapterManager,
    IVpnConnectionService connectionService,
    ILogger<VpnConnectionReadiness> logger) : IVpnConnectionReadiness
{
    /// <summary>
    /// Preparations shorter than this are not logged, which keeps quick checks quiet.
    /// </summary>
    private static readonly TimeSpan NotableWait = TimeSpan.FromMilliseconds(500);

    private readonly Lock _gate = new();
    private Task? _inFlight;

    public Task WaitUntilReadyAsync(CancellationToken ct)
    {
        lock (_gate)
        {
            if (_inFlight is null || _inFlight.IsCompleted)
            {
                _inFlight = Task.Run(BecomeReady);
                _inFlight.SafeIgnore(logger, LogLevel.Warning);
            }

            // Cancelling ct abandons only this caller's wait. The shared preparation runs on, and
            // a failure in it reaches every waiter through WaitAsync.
            return _inFlight.WaitAsync(ct);
        }
    }

    private async Task BecomeReady()
    {
        var startedAt = Stopwatch.GetTimestamp();
        await connectionService.WaitUntilSettled();
        adapterManager.EnsureAdapter();

        var elapsed = Stopwatch.GetElapsedTime(startedAt);
        if (elapsed > NotableWait)
            logger.LogInformation("Service became ready to connect in {Elapsed}ms", elapsed.TotalMilliseconds);
    }
}
