/*
 * Forwards connect, pause, resume, disconnect, tunnel teardown and state queries to an
 * IVpnConnectionService, and turns any exception from those calls into a published
 * ConnectionErrorOccurred instead of letting it reach the caller. It also listens on an IMessenger
 * for state changes, errors and TCP session resets, and passes each on through
 * VpnOutboundLifecycleNotifier. Before a connect, the first server's IP is stored under the
 * request's city code. The state and error handlers are started without being awaited and share
 * one async lock, so only one of them runs its logging and publish step at a time.
 */
using System.Net;
using TordaRen.Common.Concurrency;
using TordaRen.Common.Extensions;
using TordaRen.Lifecycle.ConnectionLifecycle;
using TordaRen.Rpc.Contract.Entities.Connection;
using TordaRen.Service.Features.Vpn.ServerManagement;
using TordaRen.Service.Features.Vpn.SharedEvents;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;

namespace TordaRen.Service.Features.Vpn.ConnectionLifecycle;

/// <summary>
///     Proxy class for VPN connection service operations, implementing IVpnConnectionProxy.
///     Handles connection requests, callbacks, and disconnection for a service context.
/// </summary>
public sealed class VpnConnectionProxy : IVpnConnectionProxy,
    IRecipient<ConnectionStateChangedMessage>,
    IRecipient<ConnectionErrorOccurredMessage>,
    IRecipient<TcpSessionsResetMessage>
{
    private readonly VpnOutboundLifecycleNotifier _notifications;
    private readonly IVpnConnectionService _vpnConnectionService;
    private readonly IVpnConnectionsServerIpStore _vpnConnectionsServerIpStore;
    private readonly ILogger<VpnConnectionProxy> _logger;
    /// <summary>
    /// Taken only by the two callback methods; Connect and the other commands never enter it.
    /// </summary>
    readonly AsyncLock _asyncLock = new();

    /// <summary>
    ///     Sets up a VpnConnectionProxy and registers its recipients.
    /// </summary>
    /// <param name="notifications">The VPN lifecycle notifier.</param>
    /// <param name="messenger">An instance of IMessenger for registering message recipients.</param>
    public VpnConnectionProxy(
        VpnOutboundLifecycleNotifier notifications,
        IMessenger messenger,
        ILogger<VpnConnectionProxy> logger,
        IVpnConnectionService vpnConnectionService,
        IVpnConnectionsServerIpStore vpnConnectionsServerIpStore)
    {
        _notifications = notifications;
        _vpnConnectionService = vpnConnectionService;
        _vpnConnectionsServerIpStore = vpnConnectionsServerIpStore;
        _logger = logger;

        // Subscribes this instance to the three message types it implements IRecipient for, after
        // which Receive can be called, which is why every field is assigned above this line.
        messenger.RegisterAll(this);
    }

    /// <inheritdoc />
    public void Receive(ConnectionStateChangedMessage message)
    {
        // Receive is synchronous, so the async callback is started and its task is handed to
        // SafeIgnore with the logger instead of being awaited.
        CallbackStatusChanged(message).SafeIgnore(_logger);
    }

    /// <inheritdoc />
    public void Receive(ConnectionErrorOccurredMessage message)
    {
        CallbackErrorOccurred(message).SafeIgnore(_logger);
    }

    /// <inheritdoc />
    public void Receive(TcpSessionsResetMessage message)
    {
        // Unlike the other two messages, this one takes no lock and logs nothing before being
        // passed on.
        _notifications.PublishTcpSessionsReset().SafeIgnore(_logger);
    }

    /// <inheritdoc />
    public async Task<bool> Connect(VpnConnectionRequest request, CancellationToken cancellationToken)
    {
        try
        {
            // Only persist when a real endpoint was supplied.
            if (request.Servers is { Length: > 0 } && IPAddress.TryParse(request.Servers[0].Ip, out var entryIp))
            {
                // Only the first server is considered: with an empty or null Servers array, or a
                // first Ip such as "not-an-ip" that fails parsing, nothing is stored but the
                // connect below still runs.
                _vpnConnectionsServerIpStore.StoreConnectionServerIp(request.CityCode, entryIp);
            }
            // The service's result is returned as is; if it throws, the catch publishes an error
            // and the caller gets false.
            return await _vpnConnectionService.Connect(request, cancellationToken);
        }
        catch (Exception e)
        {
            // The city code comes from the service's LastConnectionCityCode rather than from
            // request.CityCode, and the exception's message travels as the inner error under
            // VpnError.Message.
            var error = new ConnectionErrorOccurred(Error: TordaRen.Rpc.Contract.Enums.VpnError.Message, _vpnConnectionService.LastConnectionCityCode, InnerError: e.Message);
            _notifications.PublishError(error).SafeIgnore(_logger);
            return false;
        }
    }

    /// <inheritdoc />
    public async Task Pause(TimeSpan duration, CancellationToken cancellationToken)
    {
        try
        {
            // A failure is only published, so the caller sees a completed task either way.
            await _vpnConnectionService.Pause(duration, cancellationToken);
        }
        catch (Exception e)
        {
            var error = new ConnectionErrorOccurred(Error: TordaRen.Rpc.Contract.Enums.VpnError.Message, _vpnConnectionService.LastConnectionCityCode, InnerError: e.Message);
            _notifications.PublishError(error).SafeIgnore(_logger);
        }
    }

    /// <inheritdoc />
    public async Task<bool> Resume(CancellationToken cancellationToken)
    {
        try
        {
            return await _vpnConnectionService.Resume(cancellationToken);
        }
        catch (Exception e)
        {
            var error = new ConnectionErrorOccurred(Error: TordaRen.Rpc.Contract.Enums.VpnError.Message, _vpnConnectionService.LastConnectionCityCode, InnerError: e.Message);
            _notifications.PublishError(error).SafeIgnore(_logger);
            return false;
        }
    }

    /// <inheritdoc />
    public async Task Disconnect()
    {
        // Logged before the try so the attempt is recorded even when the disconnect throws.
        _logger.LogInformation("Initiating disconnection process for city: {CityCode} from the UI", _vpnConnectionService.LastConnectionCityCode);
        try
        {
            await _vpnConnectionService.Disconnect();
        }
        catch (Exception e)
        {
            var error = new ConnectionErrorOccurred(Error: TordaRen.Rpc.Contract.Enums.VpnError.Message, _vpnConnectionService.LastConnectionCityCode, InnerError: e.Message);
            _notifications.PublishError(error).SafeIgnore(_logger);
        }
    }

    /// <inheritdoc />
    public async Task TearDownTunnel()
    {
        try
        {
            await _vpnConnectionService.TearDownTunnel();
        }
        catch (Exception e)
        {
            var error = new ConnectionErrorOccurred(Error: TordaRen.Rpc.Contract.Enums.VpnError.Message, _vpnConnectionService.LastConnectionCityCode, InnerError: e.Message);
            _notifications.PublishError(error).SafeIgnore(_logger);
        }
    }

    /// <inheritdoc />
    public async Task<VpnConnectionState?> GetCurrentConnection()
    {
        try
        {
            // The service call is synchronous and nothing is awaited, so this method completes
            // without yielding.
            return _vpnConnectionService.GetCurrentConnection();
        }
        catch (Exception e)
        {
            var error = new ConnectionErrorOccurred(Error: TordaRen.Rpc.Contract.Enums.VpnError.Message, _vpnConnectionService.LastConnectionCityCode, InnerError: e.Message);
            _notifications.PublishError(error).SafeIgnore(_logger);
        }
        // Reached only after an exception, which leaves the caller unable to tell a failure from
        // the service returning null.
        return null;
    }

    /// <summary>
    ///     Callback method for VPN errors.
    /// </summary>
    /// <param name="e">An instance containing the VPN error occurred.</param>
    private async Task CallbackErrorOccurred(ConnectionErrorOccurredMessage e)
    {
        // The lock is held until the method's scope ends, through the log and the publish call.
        using var _ = await _asyncLock.LockAsync();
        _logger.LogInformation("Calling back VpnErrorOccurred with VPN state {VpnState} for city '{CityCode}'", e.Status, e.CityCode);

        // Rebuilds the outbound error from the message's error, city and inner error; e.Status
        // appears only in the log.
        var connectionErrorOccurred = new ConnectionErrorOccurred(e.Error, e.CityCode, e.InnerError);
        _notifications.PublishError(connectionErrorOccurred).SafeIgnore(_logger);
    }

    /// <summary>
    ///     Callback method for VPN status changes.
    /// </summary>
    /// <param name="e">An instance containing the new VPN status.</param>
    private async Task CallbackStatusChanged(ConnectionStateChangedMessage e)
    {
        using var _ = await _asyncLock.LockAsync();
        _logger.LogInformation("Calling back VpnStatusChanged with VPN state {VpnState} for city '{CityCode}'", e.Status, e.CityCode);

        // Only the city code and status are carried over into the outbound state.
        var connectionState = new VpnConnectionState(e.CityCode, e.Status);
        _notifications.PublishStateChanged(connectionState).SafeIgnore(_logger);
    }
}
