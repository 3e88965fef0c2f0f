/*
 * Exposes WintunVpnConnection's static setup steps through an injectable factory that supplies the
 * captured TCP-session terminator and logger. Create consumes the WintunConnectionState returned
 * by CreateState, which resolves the server and finds its physical route first.
 */
using TordaRen.Service.Features.Settings;
using TordaRen.Service.Features.SplitTunneling.PerRoute;
using TordaRen.Service.Infrastructure;
using TordaRen.Tunnel;
using Microsoft.Extensions.Logging;
using System.Net;

namespace TordaRen.Service.Features.Vpn.ConnectionLifecycle;

internal sealed class WintunVpnConnectionFactory(
    ITcpSessionTerminator tcpSessions, ILogger<VpnConnectionService> logger) : IWintunVpnConnectionFactory
{
    /// <summary>
    /// Retries DNS until success or cancellation; throws if no IPv4 address comes back.
    /// </summary>
    public Task<WintunConnectionState> CreateState(
        string cityCode,
        string serverDomain,
        NetworkCredential credentials,
        CancellationToken ct)
        => WintunVpnConnection.CreateState(cityCode, serverDomain, credentials, logger, ct);

    /// <summary>
    /// Awaited so the WintunVpnConnection result converts to the interface type.
    /// </summary>
    public async Task<IWintunVpnConnection> Create(
        WintunConnectionState state,
        ITunnelEngine tunnelEngine,
        IServiceSettingManager serviceSettings,
        ISplitTunnelCoordinator splitTunnelCoordinator,
        ISplitTunnelFullTunnelRouteSync fullTunnelRouteController,
        CancellationToken ct)
        => await WintunVpnConnection.Create(
            state,
            tunnelEngine,
            serviceSettings,
            splitTunnelCoordinator,
            fullTunnelRouteController,
            tcpSessions,
            logger,
            ct);
}
