/*
 * Forwards VPN connection status and physical IP changes to the per-app enforcer. It applies split
 * tunneling settings to both the per-route coordinator and the enforcer. Messages are received
 * only after startup registration, which also ensures the callouts are registered.
 */
using TordaRen.Common.Extensions;
using TordaRen.Lifecycle.Events;
using TordaRen.Rpc.Contract.Enums;
using TordaRen.Service.Features.SplitTunneling.PerApp;
using TordaRen.Service.Features.SplitTunneling.PerRoute;
using TordaRen.Service.Features.Vpn.SharedEvents;
using TordaRen.Service.NetworkFiltering.SplitTunneling;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;

namespace TordaRen.Service.Features.SplitTunneling;

/// <summary>
/// Thin coordinator: subscribes to connection messages and fans them out to the
/// per-feature owners — <see cref="ISplitTunnelAppEnforcer"/> for per-app tunneling and
/// <see cref="ISplitTunnelCoordinator"/> for per-route tunneling.
/// </summary>
internal sealed class SplitTunnelingService
    : IAfterStartup
    , ISplitTunnelingService
    , IRecipient<ConnectionStateChangedMessage>
    , IRecipient<PhysicalIpChangedMessage> {
    private readonly ISplitTunnelAppEnforcer appEnforcer;
    private readonly ISplitTunnelCoordinator routeCoordinator;
    private readonly ISplitTunnelingCalloutInstaller calloutInstaller;
    private readonly IMessenger messenger;
    private readonly ILogger<SplitTunnelingService> logger;

    public SplitTunnelingService(
        ISplitTunnelAppEnforcer appEnforcer,
        ISplitTunnelCoordinator routeCoordinator,
        ISplitTunnelingCalloutInstaller calloutInstaller,
        IMessenger messenger,
        ILogger<SplitTunnelingService> logger) {
        this.appEnforcer = appEnforcer;
        this.routeCoordinator = routeCoordinator;
        this.calloutInstaller = calloutInstaller;
        this.messenger = messenger;
        this.logger = logger;
    }

    public Task OnAfterStartup() {
        // Connection messages sent before this runs are not received by this service.
        messenger.RegisterAll(this);

        calloutInstaller.EnsureCalloutsRegistered();

        return Task.CompletedTask;
    }

    public void Receive(ConnectionStateChangedMessage message) {
        switch (message.Status) {
            // An Interrupted status is handled the same as a fresh connect attempt.
            case VpnConnectionStatus.Connecting:
            case VpnConnectionStatus.Interrupted:
                appEnforcer.OnVpnConnecting();
                break;
            case VpnConnectionStatus.Connected:
                appEnforcer.OnVpnConnected(message.PhysicalIpV4, message.TunnelAdapterLuid);
                break;
            // Any status value not listed above is treated as disconnected.
            case VpnConnectionStatus.Disconnected:
            case VpnConnectionStatus.Failed:
            default:
                appEnforcer.OnVpnDisconnected();
                break;
        }
    }

    public void Receive(PhysicalIpChangedMessage message) {
        // A physical IP change is replayed as a new connect with the updated address and adapter
        // LUID.
        appEnforcer.OnVpnConnected(message.PhysicalIpV4, message.TunnelAdapterLuid);
    }

    public void ApplySplitTunnelingSettings() {
        // The route refresh is started but not awaited, with no cancellation and with DNS cache
        // and TCP session flushes requested. SafeIgnore receives the logger at Error level for its
        // outcome, and app settings are applied without waiting for it.
        _ = routeCoordinator.Refresh(CancellationToken.None, flushDnsCache: true, flushTcpSessions: true)
            .SafeIgnore(logger, LogLevel.Error);
        appEnforcer.ApplySettings();
    }
}
