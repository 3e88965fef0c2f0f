/*
 * Contract for the split-tunnel lifecycle: a pre-resolve step before the full tunnel, connect and
 * disconnect hooks, a refresh, and a query for whether domains should be monitored.
 */
namespace TordaRen.Service.Features.SplitTunneling.PerRoute;

public interface ISplitTunnelCoordinator
{
    Task PreResolveBeforeFullTunnel(CancellationToken cancellationToken);
    Task OnVpnConnected(SplitTunnelNetworkContext context, CancellationToken cancellationToken);
    Task OnVpnDisconnected();
    /// <summary>
    /// Both flush flags default to false, so a plain Refresh call requests neither flush.
    /// </summary>
    Task Refresh(CancellationToken cancellationToken, bool flushDnsCache = false,
        bool flushTcpSessions = false);

    bool ShouldMonitorDomains();
}
