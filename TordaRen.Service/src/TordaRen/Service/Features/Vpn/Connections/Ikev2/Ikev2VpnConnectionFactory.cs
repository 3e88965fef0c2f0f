/*
 * Builds IKEv2 connections in two steps. CreateState prepares state from the city, server domain
 * and credentials. Create then turns that state into a live IVpnConnection wired to the tunnel
 * engine, adapter, split tunneling, TCP session and connectivity services injected here.
 */
using TordaRen.Common.Network;
using TordaRen.Service.Features.Settings;
using TordaRen.Service.Features.SplitTunneling.PerRoute;
using TordaRen.Service.Features.Vpn.Abstractions;
using TordaRen.Service.Features.Vpn.State;
using TordaRen.Service.Infrastructure;
using TordaRen.Tunnel;
using TordaRen.Wintun;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;

namespace TordaRen.Service.Features.Vpn.Connections.Ikev2;

internal sealed class Ikev2VpnConnectionFactory(
    ITunnelEngine tunnelEngine,
    IWintunAdapterManager adapterManager,
    ITcpSessionTerminator tcpSessions,
    IInternetConnectivityChecker connectivity,
    IServiceSettingManager serviceSettings,
    ISplitTunnelCoordinator splitTunnelCoordinator,
    ISplitTunnelFullTunnelRouteSync fullTunnelRouteController,
    ILoggerFactory loggerFactory,
    IMessenger messenger)
    : IIkev2VpnConnectionFactory
{
    /// <summary>
    /// Both steps log under the VpnConnectionService category, so their entries appear next to the
    /// service's own.
    /// </summary>
    public Task<Ikev2ConnectionState> CreateState(string cityCode,
        string serverDomain,
        string userName,
        string password,
        CancellationToken ct)
        => Ikev2VpnConnection.CreateState(cityCode, serverDomain, userName, password, loggerFactory.CreateLogger<VpnConnectionService>(), ct);

    public async Task<IVpnConnection> Create(Ikev2ConnectionState state, CancellationToken ct)
    {
        // The injected dependencies are passed through unchanged, and this class keeps no state of
        // its own between calls.
        var sut = await Ikev2VpnConnection.Create(state,
            tunnelEngine,
            adapterManager,
            serviceSettings,
            splitTunnelCoordinator,
            fullTunnelRouteController,
            tcpSessions,
            connectivity,
            loggerFactory.CreateLogger<VpnConnectionService>(),
            messenger,
            ct);

        return sut;
    }
}
