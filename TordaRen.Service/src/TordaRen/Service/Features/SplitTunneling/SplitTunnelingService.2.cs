/*
 * Keeps split tunneling in step with the VPN. Settings changes rebuild the per-route state and
 * reapply the per-app rules. Connection-state and error messages from the messenger become per-app
 * enforcer calls. Messages are received only once startup has registered the service.
 */
using TordaRen.Common.Extensions;
using TordaRen.Lifecycle.Events;
using TordaRen.Rpc.Contract.Enums;
using TordaRen.Service.Features.Vpn.SharedEvents;
using CommunityToolkit.Mvvm.Messaging;

namespace TordaRen.Service.Features.SplitTunneling;

internal sealed class SplitTunnelingService : ISplitTunnelingService,
    IRecipient<ConnectionStateChangedMessage>,
    IRecipient<ConnectionErrorOccurredMessage>,
    IAfterStartup
{
    private PerRoute.ISplitTunnelCoordinator _routeCoordinator;
    private PerApp.ISplitTunnelAppEnforcer _appEnforcer;
    private IMessenger _messenger;
    private ILogger<SplitTunnelingService> _logger;

    public SplitTunnelingService(PerRoute.ISplitTunnelCoordinator routeCoordinator,
        PerApp.ISplitTunnelAppEnforcer appEnforcer,
        IMessenger messenger,
        ILogger<SplitTunnelingService> logger)
    {
        _routeCoordinator = routeCoordinator;
        _appEnforcer = appEnforcer;
        _messenger = messenger;
        _logger = logger;
    }

    public Task OnAfterStartup()
    {
        // Because registration happens here and not in the constructor, no connection message
        // reaches the enforcer before startup runs.
        this._messenger.RegisterAll(this);
        return Task.CompletedTask;
    }

    public void ApplySplitTunnelingSettings()
    {
        // The route refresh is started with a forced rebuild and is not awaited. SafeIgnore is
        // given the task with the logger, and the per-app settings are applied without waiting for
        // the refresh.
        this._routeCoordinator.Refresh(CancellationToken.None, forceRebuild: true).SafeIgnore(this._logger);
        this._appEnforcer.ApplySettings();
    }

    public void Receive(ConnectionStateChangedMessage message)
    {
        switch (message.Status)
        {
            case VpnConnectionStatus.Requesting:
            case VpnConnectionStatus.Reconnecting:
                this._appEnforcer.OnVpnConnecting();
                break;
            case VpnConnectionStatus.Connected:
                this._appEnforcer.OnVpnConnected(message.PhysicalIpV4);
                break;
            // Any other status, such as Degraded or Disconnected, goes to OnVpnDisconnected.
            default:
                this._appEnforcer.OnVpnDisconnected();
                break;
        }
    }

    public void Receive(ConnectionErrorOccurredMessage message)
    {
        this._appEnforcer.OnVpnConnectionError();
    }
}
