/*
 * Keeps the firewall's leak protection in line with the VPN connection status and the kill switch
 * setting. Connection messages, the tunnel teardown message, settings changes and shutdown each
 * take one lock and record the connection, status and soft flag. Each then recomputes, in one
 * place, whether leak protection is on, which connection it permits, and whether it is persistent.
 * The soft flag carries a block across the reconnect that follows a teardown, until a Connected,
 * Disconnected or Failed status clears it.
 */
using TordaRen.Lifecycle.Events;
using TordaRen.Rpc.Contract.Enums;
using TordaRen.Service.Features.Settings;
using TordaRen.Service.Features.Vpn.SharedEvents;
using TordaRen.Service.NetworkFiltering.Entities;
using TordaRen.Service.NetworkFiltering.Protection;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using System.Threading;

namespace TordaRen.Service.Features.KillSwitch;

public sealed class KillSwitchService : IKillSwitchService
    , IAfterStartup
    , IBeforeShutdown
    , IRecipient<ConnectionStateChangedMessage>
    , IRecipient<TunnelTornDownMessage> {
    /// <summary>
    /// Guards the three state fields below, so that each update and the firewall call it triggers
    /// happen as one step.
    /// </summary>
    private readonly Lock _stateLock = new();
    private readonly IFirewall _firewall;
    private readonly IServiceSettingManager _serviceSettingsManager;
    private readonly ILogger<KillSwitchService> _logger;

    private VpnConnectionParams? _connection;
    private VpnConnectionStatus _vpnConnectionStatus;
    /// <summary>
    /// Set by a tunnel teardown, and kept only while later statuses are Connecting or Interrupted;
    /// any other status clears it.
    /// </summary>
    private bool _softKillSwitch;

    public KillSwitchService(IFirewall firewall, IServiceSettingManager serviceSettingsManager, ILogger<KillSwitchService> logger, IMessenger messenger) {
        _firewall = firewall;
        _serviceSettingsManager = serviceSettingsManager;
        _logger = logger;

        // Registering here rather than at startup lets messages that arrive before OnAfterStartup
        // already drive the firewall.
        messenger.RegisterAll(this);
    }

    // The initial state is applied after startup rather than in the constructor.
    public Task OnAfterStartup() {
        ApplyInternetKillSwitchSettingsChange();
        return Task.CompletedTask;
    }

    public Task OnBeforeShutdown() {
        using (_stateLock.EnterScope()) {
            // With the connection and soft flag cleared, leak protection stays on at shutdown only
            // if the kill switch setting is enabled.
            UpdateState(null, VpnConnectionStatus.Disconnected);
        }
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public void ApplyInternetKillSwitchSettingsChange() {
        using (_stateLock.EnterScope()) {
            ApplyInternetKillSwitchSettingsChangeCore();
        }
    }

    /// <summary>
    /// Updates the connection state; a soft kill switch that is already active stays active
    /// while the connection is being (re)established.
    /// </summary>
    public void Receive(ConnectionStateChangedMessage message) {
        using (_stateLock.EnterScope()) {
            UpdateState(
                ReadConnection(message),
                message.Status,
                isSoftKillSwitch: message.Status is VpnConnectionStatus.Connecting or VpnConnectionStatus.Interrupted
                                  && _softKillSwitch);
        }
    }

    /// <summary>
    /// The tunnel was torn down under a live connection — block immediately with a soft
    /// kill switch instead of waiting for the status message.
    /// </summary>
    public void Receive(TunnelTornDownMessage message) {
        using (_stateLock.EnterScope()) {
            UpdateState(null, VpnConnectionStatus.Disconnected, isSoftKillSwitch: true);
        }
    }

    /// <summary>
    /// A Connecting or Interrupted status requires a block even when no teardown has set the soft
    /// flag.
    /// </summary>
    private bool IsSoftBlockRequired() => _softKillSwitch ||
        _vpnConnectionStatus is VpnConnectionStatus.Connecting or VpnConnectionStatus.Interrupted;

    private VpnConnectionParams? ReadConnection(ConnectionStateChangedMessage message) {
        // Only Connected and Failed carry an endpoint to permit; every other status clears the
        // stored connection.
        if (message.Status is not (VpnConnectionStatus.Connected or VpnConnectionStatus.Failed)) {
            return null;
        }

        var server = message.ServerIpAddress;
        if (server is null) {
            _logger.LogError("{Status} without a server address — leak protection has nothing to permit", message.Status);
            return null;
        }

        ulong? adapterLuid = null;
        // A Failed status keeps the server address but never gets an adapter LUID.
        if (message.Status is VpnConnectionStatus.Connected) {
            if (message.TunnelAdapterLuid != 0) {
                adapterLuid = message.TunnelAdapterLuid;
            } else {
                _logger.LogError("Connected without a tunnel adapter LUID — leak protection has no tunnel permit");
            }
        }

        return new VpnConnectionParams { ServerIp = server, AdapterLuid = adapterLuid };
    }

    private void UpdateState(VpnConnectionParams? connection, VpnConnectionStatus status,
                             bool isSoftKillSwitch = false) {
        _connection = connection;
        _vpnConnectionStatus = status;
        _softKillSwitch = isSoftKillSwitch;
        ApplyInternetKillSwitchSettingsChangeCore();
    }

    private void ApplyInternetKillSwitchSettingsChangeCore() {
        var killSwitchEnabled = _serviceSettingsManager.KillSwitchEnabled;
        // Example: with the setting off and Connected with a nonzero LUID, no block is required
        // but an adapter is present, so protection is enabled and not persistent. The same setting
        // with Disconnected and no soft flag disables it.
        var isBlockRequired = killSwitchEnabled ||
                              IsSoftBlockRequired();

        // Without a required block and without a tunnel adapter to permit, leak protection is off.
        if (!isBlockRequired && _connection?.AdapterLuid is null) {
            _firewall.DisableLeakProtection();
            return;
        }

        // Persistence follows only the user setting, never a soft block.
        _firewall.EnableLeakProtection(new FirewallParams {
            Connection = _connection,
            Persistent = killSwitchEnabled
        });
    }
}
