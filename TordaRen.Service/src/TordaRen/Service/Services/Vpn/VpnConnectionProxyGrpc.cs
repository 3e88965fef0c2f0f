/*
 * Bridges the client's VPN commands and queries to the connection service and relays connection
 * notifications back as published events. Connect, Disconnect and the status query are bound to
 * the command and query targets in the constructor. Failures they catch are not rethrown; instead
 * they are published as ConnectionErrorOccurred events marked as a failed connection attempt.
 * Messenger notifications are republished under an async lock, so only one publish runs at a time.
 */
using System.Net;
using TordaRen.Common.Extensions;
using TordaRen.Common.Concurrency;
using TordaRen.Common.Logging;
using TordaRen.Rpc.Contract.PipeSub;
using TordaRen.VPN.Contract.Entities;
using TordaRen.VPN.Contract.Notifications;
using TordaRen.VPN.Contract.Interfaces;
using TordaRen.VPN.Contract.Requests;
using TordaRen.VPN.Contract.Response;
using TordaRen.VPN.Core.Interfaces.Connection;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;

namespace TordaRen.Service.Services.Vpn;

public sealed class VpnConnectionProxyGrpc : IRecipient<ConnectionStateChangedArgs>, IRecipient<ConnectionErrorOccurredArgs>
{
    private readonly IEventSource _events;
    private readonly IVpnConnectionService _vpnConnectionService;
    private readonly IVpnConnectionsServerIpStore _vpnConnectionsServerIpStore;
    private readonly ILogger<VpnConnectionProxyGrpc> _logger;
    /// <summary>
    /// Shared by both callbacks, so a state-change event and an error event are never published at
    /// the same moment.
    /// </summary>
    private readonly AsyncLock _asyncLock = new();

    public VpnConnectionProxyGrpc(
        ICommandTarget commandTarget,
        IQueryTarget queryTarget,
        IEventSource events,
        IMessenger messenger,
        ILogger<VpnConnectionProxyGrpc> logger,
        IVpnConnectionService vpnConnectionService,
        IVpnConnectionsServerIpStore vpnConnectionsServerIpStore)
    {
        _events = events;
        _vpnConnectionService = vpnConnectionService;
        _vpnConnectionsServerIpStore = vpnConnectionsServerIpStore;
        _logger = logger;
        messenger.RegisterAll(this);

        commandTarget.Add<VpnConnectionRequest>(Connect);
        commandTarget.Add<VpnConnectionDisconnect>(Disconnect);
        queryTarget.Add<GetConnectionStatusRequest, ConnectionStatusResponse>(GetCurrentConnection);
    }

    public void Receive(ConnectionStateChangedArgs message)
    {
        // Receive cannot await, so the publishing task is handed to SafeIgnore with the logger
        // instead of being awaited.
        CallbackStatusChanged(message).SafeIgnore(_logger);
    }

    public void Receive(ConnectionErrorOccurredArgs message)
    {
        CallbackErrorOccurred(message).SafeIgnore(_logger);
    }

    public Task Connect(VpnConnectionRequest connection)
    {
        try
        {
            var credentials = new NetworkCredential(connection.UserName, connection.Password);
            // A malformed or null server IP makes Parse throw here, and that goes to the catch
            // below before anything is stored or dialled.
            var serverIp = IPAddress.Parse(connection.ServerIp);
            // The server IP is stored under the entry name before the connect call starts.
            _vpnConnectionsServerIpStore.StoreConnectionServerIp(connection.EntryName, serverIp);
            // Only exceptions thrown synchronously by Connect are caught here; a fault inside the
            // returned task reaches the caller unchanged.
            return _vpnConnectionService.Connect(connection.EntryName, credentials, connection.DomainAddress);
        }
        catch (Exception e)
        {
            // The event names the service's last connection entry, which may differ from this
            // request's entry when the failure came before the connect call.
            var errorEvent = new ConnectionErrorOccurred(VPN.Contract.Enums.VpnError.ConnectionAttemptFailed,
                _vpnConnectionService.LastConnectionEntryName, e.Message);
            return _events.Publish(errorEvent);
        }
    }

    public Task Disconnect(VpnConnectionDisconnect e)
    {
        _logger.LogInformation("Initiating disconnection process for entry: {entryName} from the UI",
            _vpnConnectionService.LastConnectionEntryName);
        try
        {
            return _vpnConnectionService.Disconnect();
        }
        catch (Exception exception)
        {
            // Disconnect failures are reported with the same ConnectionAttemptFailed error as
            // connect failures.
            var errorEvent = new ConnectionErrorOccurred(VPN.Contract.Enums.VpnError.ConnectionAttemptFailed,
                _vpnConnectionService.LastConnectionEntryName, exception.Message);
            return _events.Publish(errorEvent);
        }
    }

    /// <summary>
    /// On failure, the error event is awaited and the method then returns null, so the caller gets
    /// no status instead of an exception.
    /// </summary>
    public async Task<ConnectionStatusResponse?> GetCurrentConnection(GetConnectionStatusRequest request)
    {
        try
        {
            var connection = _vpnConnectionService.GetCurrentConnection();
            return new ConnectionStatusResponse
            {
                EntryName = connection.EntryName,
                ConnectionStatus = connection.ConnectionStatus,
                AdapterId = connection.AdapterId
            };
        }
        catch (Exception e)
        {
            var errorEvent = new ConnectionErrorOccurred(VPN.Contract.Enums.VpnError.ConnectionAttemptFailed,
                _vpnConnectionService.LastConnectionEntryName, e.Message);
            await _events.Publish(errorEvent);
        }

        return null;
    }

    private async Task CallbackErrorOccurred(ConnectionErrorOccurredArgs e)
    {
        using (await _asyncLock.LockAsync())
        {
            _logger.LogInformation(
                "Calling back VpnErrorOccurred with VPN state {VpnState} for entry '{EntryName}', adapterId: {AdapterId}",
                e.Status, e.EntryName, e.AdapterId);
            // The error code, entry name and inner error text are passed along unchanged.
            var eventData = new ConnectionErrorOccurred(e.Error, e.EntryName, e.InnerError);
            await _events.Publish(eventData);
        }
    }

    private async Task CallbackStatusChanged(ConnectionStateChangedArgs e)
    {
        using (await _asyncLock.LockAsync())
        {
            _logger.LogInformation(
                "Calling back VpnStatusChanged with VPN state {VpnState} for entry '{EntryName}', adapterId: {AdapterId}",
                e.Status, e.EntryName, e.AdapterId);
            // Only the entry name, status and adapter id go into the published event; the
            // notification's server IP is not forwarded.
            var eventData = new ConnectionStateChanged
            {
                EntryName = e.EntryName,
                Status = e.Status,
                AdapterId = e.AdapterId
            };
            await _events.Publish(eventData);
        }
    }
}
