using TordaRen.Lifecycle.Events;
using TordaRen.Rpc.Contract.Enums;
using TordaRen.Service.Features.Settings;
using TordaRen.Service.Features.Vpn.SharedEvents;
using TordaRen.Service.NetworkFiltering.Entities;
using TordaRen.Service.NetworkFiltering.Protection;
using CommunityToolkit.Mvvm.Messaging;
using System.Net;
using System.Net.NetworkInformation;

namespace TordaRen.Service.Features.KillSwitch;

public sealed class KillSwitchService : IKillSwitchService,
    IAfterStartup,
    IBeforeShutdown,
    IRecipient<ConnectionStateChangedMessage>,
    IRecipient<ConnectionErrorOccurredMessage>,
    IRecipient<TunnelTornDownMessage>
{
    private readonly IFirewall _firewall;
    private readonly IServiceSettingManager _serviceSettingsManager;
    private readonly IVpnAdapterResolver _adapterResolver;

    private readonly Lock _stateLock = new();
    private IPAddress? _connectedServerIp;
    private VpnConnectionStatus _vpnConnectionStatus;
    private bool _softKillSwitch;

    public KillSwitchService(
        IFirewall firewall,
        IServiceSettingManager serviceSettingsManager,
        IVpnAdapterResolver adapterResolver,
        IMessenger messenger)
    {
        _firewall = firewall;
        _serviceSettingsManager = serviceSettingsManager;
        _adapterResolver = adapterResolver;
        // Subscribes at construction, unlike the split tunneling service, so state messages are
        // seen before startup.
        messenger.RegisterAll(this);
    }

    public Task OnAfterStartup()
    {
        ApplyInternetKillSwitchSettingsChange();
        return Task.CompletedTask;
    }

    public Task OnBeforeShutdown()
    {
        // Clear the in-memory raised/soft state so lingering flow events after the IPC
        // server (and its UI receiver) has been torn down don't re-derive a raised
        // kill-switch and leave a PERSISTENT leak-protection filter set behind.
        using (_stateLock.EnterScope())
        {
            UpdateState(null, VpnConnectionStatus.Disconnected, false);
        }

        return Task.CompletedTask;
    }

    public void ApplyInternetKillSwitchSettingsChange()
    {
        using (_stateLock.EnterScope())
        {
            ApplyInternetKillSwitchSettingsChangeCore();
        }
    }

    public void Receive(ConnectionStateChangedMessage message)
    {
        using (_stateLock.EnterScope())
        {
            // The server address is kept only while Connected or Degraded; other states clear it
            // from the filter.
            var serverIp = message.Status is VpnConnectionStatus.Connected or VpnConnectionStatus.Degraded
                ? message.ServerIpAddress
                : null;

            // The soft block carries over into Requesting or Reconnecting only if it was already
            // armed, as it is after a tunnel teardown.
            var isSoftKillSwitch = message.Status is VpnConnectionStatus.Requesting or VpnConnectionStatus.Reconnecting
                                   && _softKillSwitch;

            UpdateState(serverIp, message.Status, isSoftKillSwitch);
        }
    }

    public void Receive(ConnectionErrorOccurredMessage message)
    {
        // The connection may fail due to a lack of network connection,
        // but may succeed when the network appears.
        // The activation of the Kill Switch is not required,
        // meanwhile we need to let the connection through in order for it to succeed.
        using (_stateLock.EnterScope())
        {
            // Clears the soft flag, so the filter drops unless the kill switch setting is on.
            UpdateState(null, VpnConnectionStatus.Disconnected);
        }
    }

    public void Receive(TunnelTornDownMessage message)
    {
        // A confirmed tunnel teardown leaves no tunnel for traffic to go through:
        // arm the soft kill switch.
        using (_stateLock.EnterScope())
        {
            UpdateState(null, VpnConnectionStatus.Disconnected, isSoftKillSwitch: true);
        }
    }

    private bool IsSoftBlockRequired()
    {
        // Connection attempts always need the soft block, even when the flag is clear.
        return _softKillSwitch
               || _vpnConnectionStatus is VpnConnectionStatus.Requesting or VpnConnectionStatus.Reconnecting;
    }

    private NetworkInterface? GetNetworkInterface()
    {
        // The VPN adapter is passed to the firewall only while Connected; Degraded gets none.
        var connectionStatusIsUnknown = _vpnConnectionStatus != VpnConnectionStatus.Connected;

        return connectionStatusIsUnknown ? null : _adapterResolver.FindAdapter();
    }

    private void UpdateState(
        IPAddress? serverIp,
        VpnConnectionStatus status,
        bool isSoftKillSwitch = false)
    {
        _connectedServerIp = serverIp;
        _vpnConnectionStatus = status;
        _softKillSwitch = isSoftKillSwitch;

        ApplyInternetKillSwitchSettingsChangeCore();
    }

    private void ApplyInternetKillSwitchSettingsChangeCore()
    {
        var adapter = this.GetNetworkInterface();
        var killSwitchRaised = _serviceSettingsManager.KillSwitchEnabled || this.IsSoftBlockRequired();

        // Filtering is removed only when neither the setting, a soft block, nor a connected
        // adapter asks for it.
        if (!killSwitchRaised && adapter == null)
        {
            _firewall.DisableLeakProtection();
            return;
        }

        _firewall.EnableLeakProtection(new FirewallParams
        {
            ServerIp = _connectedServerIp,
            VpnNetworkInterface = adapter,
            Persistent = _serviceSettingsManager.KillSwitchEnabled
        });
    }
}
