using TordaRen.Service.Features.Vpn.State;
using TordaRen.Service.Infrastructure;
using TordaRen.Service.Infrastructure.Network;
using Microsoft.Extensions.Logging;

namespace TordaRen.Service.Features.Vpn.Network;

/// <summary>
/// Tracks and refreshes the physical gateway route for the tunnel lifecycle.
///
/// Owns one concern: keeping <see cref="TunnelConnectionState.PhysicalLocalIp"/>
/// up to date and re-creating the server host route when the physical
/// network changes.
/// 
/// Two entry points:
/// 1. <see cref="WaitForPhysicalRoute"/> — fetch during pre-connection setup,
///    polling up to 2 s if no valid gateway is immediately available.
/// 2. <see cref="UpdatePhysicalRouteIfChanged"/> — applies a new route when it
///    differs from the current state.
/// </summary>
internal sealed class PhysicalRouteTracker(
    TunnelConnectionState state,
    TunnelNetworkConfigurator configurator,
    ILogger logger)
{
    /// <summary>
    /// How often the route-availability loop re-checks while waiting for the OS
    /// to report a valid gateway (avoids hammering NetworkInterface queries).
    /// </summary>
    private static readonly TimeSpan RouteRecheckInterval = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Maximum time to wait for a physical route before moving on.
    /// </summary>
    private static readonly TimeSpan RouteWaitTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Waits for the OS to report a valid physical gateway, polling up to 2 s if
    /// the first attempt fails (e.g. adapters not yet re-initialised).
    /// Returns null when no gateway is found within the timeout.
    /// </summary>
    public async Task<PhysicalRoute?> WaitForPhysicalRoute(CancellationToken ct)
    {
        // The first try runs at once so the common case returns without any delay.
        PhysicalRoute? route = TryGetPhysicalRoute();
        if (route is not null)
            return route.Value;

        logger.LogInformation("No physical route yet — waiting up to {Timeout}", RouteWaitTimeout);

        // TickCount64 is monotonic, so changes to the wall clock do not stretch or shorten the
        // wait.
        long deadline = Environment.TickCount64 + (long)RouteWaitTimeout.TotalMilliseconds;
        while (Environment.TickCount64 < deadline)
        {
            // Cancellation throws OperationCanceledException out of this method instead of
            // returning null.
            await Task.Delay(RouteRecheckInterval, ct);

            route = TryGetPhysicalRoute();
            if (route is not null)
            {
                logger.LogInformation("Physical route available ({Ip})", route.Value.LocalIp);
                return route.Value;
            }
        }

        logger.LogWarning("No physical route after {Timeout}", RouteWaitTimeout);
        return null;
    }

    /// <summary>
    /// Every lookup failure, the no-gateway case included, becomes null so the polling loop keeps
    /// going.
    /// </summary>
    private PhysicalRoute? TryGetPhysicalRoute()
    {
        try
        {
            return PhysicalGatewayLocator.Find(state.ServerIp);
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Physical gateway lookup failed");
            return null;
        }
    }

    /// <summary>
    /// Checks whether <paramref name="route"/> differs from the current physical route and, if so,
    /// updates <see cref="TunnelConnectionState.PhysicalLocalIp"/> and
    /// recreates the server host route via <see cref="TunnelNetworkConfigurator.UpdateServerHostRoute"/>.
    /// Returns true when the route changed.
    /// </summary>
    public bool UpdatePhysicalRouteIfChanged(PhysicalRoute route)
    {
        // Read before the update so the log shows the previous IP.
        var oldIp = state.PhysicalLocalIp;
        if (!state.UpdatePhysicalRouteIfChanged(route))
            return false;

        logger.LogInformation("Physical network changed: {Old} → {New}", oldIp, route.LocalIp);

        // The host route to the server is rebuilt only after state accepts the change, which keeps
        // server traffic on the new physical gateway.
        configurator.UpdateServerHostRoute(state.ServerIp.ToString(), route.Gateway, route.IfIndex);
        logger.LogInformation("Physical route updated for reconnect: {Gw} via ifIndex={Idx}",
            route.Gateway, route.IfIndex);
        return true;
    }
}
