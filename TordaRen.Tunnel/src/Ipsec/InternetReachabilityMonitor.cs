using TordaRen.Common.Network;
using Microsoft.Extensions.Logging;

namespace TordaRen.Tunnel.Ipsec;

/// <summary>
/// Detects loss of connectivity through the tunnel. Recent inbound traffic counts
/// as proof that the path is up; after a period of inbound silence an HTTP probe
/// through the tunnel decides. Once more than <see cref="OfflineChecksBeforeReconnect"/>
/// consecutive checks have failed, the callback is invoked.
/// </summary>
internal sealed class InternetReachabilityMonitor
{
    // 5s between checks while online, 2s while checks are failing
    private static readonly TimeSpan OnlineCheckInterval = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan OfflineCheckInterval = TimeSpan.FromSeconds(2);

    // Inbound within this window counts as proof of connectivity; beyond it, the
    // monitor actively probes instead.
    private static readonly TimeSpan IdleThreshold = TimeSpan.FromSeconds(10);
    private const int OfflineChecksBeforeReconnect = 3;

    private readonly Action _onTunnelUnreachable;
    private readonly ILogger _logger;
    private int _failedChecks;

    public Task LoopTask { get; }

    // Tick of the last inbound datagram; any inbound datagram proves the path.
    private long _lastInboundTicks = Environment.TickCount64;

    public InternetReachabilityMonitor(
        Action onTunnelUnreachable,
        ILogger logger,
        CancellationToken ct)
    {
        _onTunnelUnreachable = onTunnelUnreachable;
        _logger = logger;

        LoopTask = Task.Run(() => RunAsync(ct), ct);
    }

    // Called for every inbound datagram, before decryption.
    public void NoteInbound() =>
        Interlocked.Exchange(ref _lastInboundTicks, Environment.TickCount64);

    /// <summary>
    /// Any exception other than cancellation is logged and the loop keeps going, so one bad probe
    /// never stops monitoring.
    /// </summary>
    private async Task RunAsync(CancellationToken ct)
    {
        while (true)
        {
            try
            {
                // The failure count picks the interval, so once a check fails the follow-up checks
                // come sooner.
                await Task.Delay(_failedChecks == 0 ? OnlineCheckInterval : OfflineCheckInterval, ct);

                await CheckAsync(ct);

                // Reconnect fires only on the fourth consecutive failure, since the test is
                // strictly greater than the limit. Online that takes about 5s plus three 2s
                // retries beyond the idle window.
                if (_failedChecks <= OfflineChecksBeforeReconnect) continue;

                _logger.LogWarning("IPsec: internet unreachable through the tunnel — reconnect required");
                // The counter is reset before the callback, so a callback that leaves the monitor
                // running starts a fresh count instead of firing on every later tick.
                _failedChecks = 0;

                _onTunnelUnreachable();
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "IPsec: internet reachability check iteration failed — continuing");
            }
        }
    }

    private async Task CheckAsync(CancellationToken ct)
    {
        if (!IsIdle())
        {
            // Inbound less than IdleThreshold ago is proof of connectivity on its own —
            // no round trip at all.
            if (_failedChecks > 0)
                _logger.LogInformation("IPsec: inbound traffic resumed — back to online");

            _failedChecks = 0;
            return;
        }

        // After a failed check, confirm with parallel checks.
        var reachable = _failedChecks == 0
            ? await InternetConnectivityChecker.CheckHttpReachabilityAsync(ct)
            : await InternetConnectivityChecker.CheckHttpReachabilityInParallelAsync(ct);

        // A probe that returns as cancellation starts must not count as a failure and push the
        // counter toward a spurious reconnect.
        ct.ThrowIfCancellationRequested();

        if (reachable)
        {
            if (_failedChecks > 0)
                _logger.LogInformation("IPsec: internet reachable through the tunnel again");

            _failedChecks = 0;
            return;
        }

        // Only the first failure of a run is logged here; later failures just add to the count.
        if (++_failedChecks == 1)
            _logger.LogInformation("IPsec: internet check through the tunnel failed — confirming with parallel checks");
    }

    /// <summary>
    /// TickCount64 is monotonic, so a wall-clock change cannot make the path look idle or busy.
    /// </summary>
    private bool IsIdle() => Environment.TickCount64 - Interlocked.Read(ref _lastInboundTicks) >= IdleThreshold.TotalMilliseconds;
}
