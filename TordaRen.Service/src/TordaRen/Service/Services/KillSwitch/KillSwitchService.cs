/*
 * Keeps the firewall's leak protection in line with the kill switch setting and the VPN state.
 * Messenger notifications for state changes and errors update the remembered entry name, server IP
 * and status, then reapply the firewall state. Protection is turned off only when the setting is
 * off and the VPN is not Connected. Otherwise it is turned on, and marked persistent when the
 * setting is on. The same apply step also runs once after startup and whenever the setting command
 * calls it.
 */
using TordaRen.Lifecycle.Events;
using TordaRen.Service.Interfaces.KillSwitch;
using TordaRen.Service.NetworkFiltering.Entities;
using TordaRen.Service.NetworkFiltering.Protection;
using TordaRen.Service.Settings;
using TordaRen.VPN.Contract.Enums;
using TordaRen.VPN.Contract.Notifications;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using System.Net;
using System.Net.NetworkInformation;

namespace TordaRen.Service.Services.KillSwitch;

public sealed class KillSwitchService : IKillSwitchService, IAfterStartup,
    IRecipient<ConnectionStateChangedArgs>, IRecipient<ConnectionErrorOccurredArgs>
{
    private readonly IFirewall _firewall;
    private readonly IServiceSettingManager _serviceSettingsManager;
    private string? _connectedEntryName;
    private IPAddress? _connectedServerIp;
    private VpnConnectionStatus _lastVpnConnectionStatus;

    public KillSwitchService(IFirewall firewall, IServiceSettingManager serviceSettingsManager, IMessenger messenger)
    {
        _firewall = firewall;
        _serviceSettingsManager = serviceSettingsManager;
        messenger.RegisterAll(this);
    }

    public Task OnAfterStartup()
    {
        HandleVpnStateChange();
        return Task.CompletedTask;
    }

    public void ApplyInternetKillSwitchSettingsChange()
    {
        var persistent = _serviceSettingsManager.KillSwitchEnabled;
        var isVpnOnline = _lastVpnConnectionStatus is VpnConnectionStatus.Connected;
        // For example, with the setting off and status Connected, protection is enabled with
        // Persistent false. With the setting on and no connection, it is enabled with Persistent
        // true and a null server IP and interface.
        if (!persistent && !isVpnOnline)
        {
            _firewall.DisableLeakProtection();
        }
        else
        {
            // The adapter is matched by a case-insensitive name equal to the connection entry
            // name. A missing entry or no match leaves the interface null.
            var netInterface = _connectedEntryName == null
                ? null
                : NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(x => x.Name.Equals(_connectedEntryName, StringComparison.OrdinalIgnoreCase));
            var firewallParams = new FirewallParams
            {
                ServerIp = _connectedServerIp,
                VpnNetworkInterface = netInterface,
                Persistent = persistent
            };
            _firewall.EnableLeakProtection(firewallParams);
        }
    }

    public void Receive(ConnectionStateChangedArgs message)
    {
        // A Disconnected message for an entry other than the one held is dropped, so a stale
        // entry's disconnect cannot clear the current connection's state. Any status other than
        // Connected clears the entry name and IP.
        if (message.Status == VpnConnectionStatus.Disconnected  && message.EntryName != _connectedEntryName) return;
        var entryName = message.Status == VpnConnectionStatus.Connected ? message.EntryName : null;
        var ipAddress = message.Status == VpnConnectionStatus.Connected ? message.ServerIPAddress : null;
        SetCurrentState(entryName, ipAddress, message.Status);
        HandleVpnStateChange();
    }

    public void Receive(ConnectionErrorOccurredArgs message)
    {
        // Any error counts as a disconnect and clears the remembered connection. If the setting is
        // on, protection stays enabled but without a server IP or interface.
        SetCurrentState(null, null, VpnConnectionStatus.Disconnected);
        HandleVpnStateChange();
    }

    private void HandleVpnStateChange()
    {
        ApplyInternetKillSwitchSettingsChange();
    }

    private void SetCurrentState(string? entryName, IPAddress? ipAddress, VpnConnectionStatus vpnConnectionStatus)
    {
        _connectedEntryName = entryName;
        _connectedServerIp = ipAddress;
        _lastVpnConnectionStatus = vpnConnectionStatus;
    }
}
