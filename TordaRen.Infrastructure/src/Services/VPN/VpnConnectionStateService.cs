/*
 * Holds the app's current VPN state (server plus status) and publishes a
 * VpnConnectionChangedMessage for each update it accepts. Updates come from two sides: daemon
 * reports carry a city code that is resolved to a server through the provider's public list, while
 * the app's own connect flow passes the server and connect parameters directly. Both paths go
 * through UpdateCurrentState, which adopts a state only when its server city matches the city of
 * the latest connect attempt, apart from a serverless Disconnected, which is always adopted. A
 * message is published after every update that is not dropped, even when CurrentState itself
 * stayed unchanged. A serverless Disconnected sets a flag that discards daemon Connecting reports
 * until a GettingCredentials update starts a new connect.
 */
using TordaRen.Core.Extensions;
using TordaRen.Contract.Entities.Connection;
using TordaRen.Contract.Entities.Server;
using TordaRen.Contract.Messages;
using TordaRen.Rpc.Contract.Enums;
using TordaRen.Core.Interfaces.VPN;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using RpcConnection = TordaRen.Rpc.Contract.Entities.Connection;

namespace TordaRen.Infrastructure.Services.VPN;

/// <inheritdoc />
public sealed class VpnConnectionStateService : IVpnConnectionStateService
{
    private readonly IVpnServerProvider _vpnServerProvider;
    private readonly IMessenger _messenger;
    private readonly ILogger<VpnConnectionStateService> _logger;
    /// <summary>
    /// City code of the latest Connecting or GettingCredentials state, or of the first state with a
    /// server while none is set yet. It may be null when that state had no server.
    /// UpdateCurrentState compares each incoming state's city against it.
    /// </summary>
    private string? _lastConnectingCityCode;

    // Set when a connection ended without a server; cleared when a new
    // connect starts fetching credentials.
    private volatile bool _connectionEndedByPipeline;

    public VpnConnectionStateService(
        IVpnServerProvider vpnServerProvider,
        IMessenger messenger,
        ILogger<VpnConnectionStateService> logger)
    {
        _vpnServerProvider = vpnServerProvider;
        _messenger = messenger;
        _logger = logger;
    }

    /// <inheritdoc />
    public VpnState CurrentState { get; private set; }

    /// <inheritdoc />
    public VpnConnectionStatus VpnStatus => CurrentState.ConnectionStatus;

    /// <inheritdoc />
    public void UpdateState(
        RpcConnection.VpnConnectionState newVpnConnectionState,
        VpnConnectionError? error)
    {
        // Once a connection has ended, a late `connecting` report is discarded
        // until a new connect starts.
        if (_connectionEndedByPipeline && newVpnConnectionState.ConnectionStatus == VpnConnectionStatus.Connecting)
        {
            // Dropped before any state change or message, so subscribers never see this report.
            return;
        }

        // Fall back to the current server for the same city when the provider
        // does not know it.
        var cityCode = newVpnConnectionState.CityCode;
        // Example: the daemon reports city "X", which is missing from PublicServers. If
        // CurrentState.Server is in "X", that server is kept; otherwise the new state has no
        // server.
        var vpnServer = GetVpnServerByCityCode(cityCode)
            ?? (CurrentState.Server?.CityCode == cityCode ? CurrentState.Server : null);

        var vpnState = new VpnState(vpnServer, newVpnConnectionState.ConnectionStatus);
        UpdateCurrentState(vpnState);
        // The VpnConnectionError? type of error picks the error overload, so this message carries
        // no connect parameters.
        RaiseConnectionEvent(vpnState, error);
    }

    /// <inheritdoc />
    public void UpdateState(
        VpnConnectionStatus connectionStatus,
        VpnServer? vpnServer,
        ConnectParameters? connectParameters = null)
    {
        // GettingCredentials marks a new connect, so daemon Connecting reports are accepted again
        // from here on.
        if (connectionStatus == VpnConnectionStatus.GettingCredentials)
        {
            _connectionEndedByPipeline = false;
        }

        var vpnState = new VpnState(vpnServer, connectionStatus);

        UpdateCurrentState(vpnState);
        // The ConnectParameters? argument picks the parameters overload, so the message carries no
        // error.
        RaiseConnectionEvent(vpnState, connectParameters);
    }

    /// <summary>
    /// These handlers differ only in their log text. Each one logs the status and city, then sends
    /// the same message on a background thread, just as the default branch below does.
    /// </summary>
    private void OnConnected(VpnConnectionChangedMessage message)
    {
        _logger.LogInformation("Connected: {CityCode}", message.ConnectionCountry?.CityCode);
        _messenger.SendOnBackgroundThread(message);
    }

    private void OnConnecting(VpnConnectionChangedMessage message)
    {
        _logger.LogInformation("Connecting: {CityCode}", message.ConnectionCountry?.CityCode);
        _messenger.SendOnBackgroundThread(message);
    }

    private void OnCancellingConnection(VpnConnectionChangedMessage message)
    {
        _logger.LogInformation("Cancelling connection: {CityCode}", message.ConnectionCountry?.CityCode);
        _messenger.SendOnBackgroundThread(message);
    }

    private void OnDisconnecting(VpnConnectionChangedMessage message)
    {
        _logger.LogInformation("Disconnecting: {CityCode}", message.ConnectionCountry?.CityCode);
        _messenger.SendOnBackgroundThread(message);
    }

    private void OnDisconnected(VpnConnectionChangedMessage message)
    {
        _logger.LogInformation("Disconnected: {CityCode}", message.ConnectionCountry?.CityCode);
        _messenger.SendOnBackgroundThread(message);
    }

    private void OnGettingCredentials(VpnConnectionChangedMessage message)
    {
        _logger.LogInformation("Getting credentials: {CityCode}", message.ConnectionCountry?.CityCode);
        _messenger.SendOnBackgroundThread(message);
    }

    private void OnPaused(VpnConnectionChangedMessage message)
    {
        _logger.LogInformation("Paused: {CityCode}", message.ConnectionCountry?.CityCode);
        _messenger.SendOnBackgroundThread(message);
    }

    /// <summary>
    /// The two overloads each set the other field to null, so no message carries both connect
    /// parameters and an error.
    /// </summary>
    private void RaiseConnectionEvent(VpnState vpnState, ConnectParameters? connectParameters)
    {
        RaiseConnectionEventCore(vpnState, connectParameters: connectParameters, error: null);
    }

    private void RaiseConnectionEvent(VpnState vpnState, VpnConnectionError? error)
    {
        RaiseConnectionEventCore(vpnState, connectParameters: null, error);
    }

    private void RaiseConnectionEventCore(VpnState vpnState, ConnectParameters? connectParameters, VpnConnectionError? error)
    {
        var message = new VpnConnectionChangedMessage
        {
            Status = vpnState.ConnectionStatus,
            ConnectionCountry = vpnState.Server?.ConnectionCountry,
            ConnectParameters = connectParameters,
            ConnectionError = error,
        };

        // The message is sent whether or not UpdateCurrentState adopted the state. Subscribers may
        // therefore see a status for a city that differs from CurrentState.
        switch (vpnState.ConnectionStatus)
        {
            case VpnConnectionStatus.Connected:
                OnConnected(message);
                break;
            case VpnConnectionStatus.Connecting:
                OnConnecting(message);
                break;
            case VpnConnectionStatus.Disconnecting:
                OnDisconnecting(message);
                break;
            case VpnConnectionStatus.Disconnected:
                OnDisconnected(message);
                break;
            case VpnConnectionStatus.GettingCredentials:
                OnGettingCredentials(message);
                break;
            case VpnConnectionStatus.CancellingConnection:
                OnCancellingConnection(message);
                break;
            case VpnConnectionStatus.Paused:
                OnPaused(message);
                break;
            // Other statuses (cancelling, reconnecting, a paused or failed tunnel
            // the service reports) are published as they are.
            default:
                _logger.LogInformation("{Status}: {CityCode}", message.Status, message.ConnectionCountry?.CityCode);
                _messenger.SendOnBackgroundThread(message);
                break;
        }
    }

    private VpnServer? GetVpnServerByCityCode(string? cityCode)
    {
        // Takes the first server in provider order whose city matches, or null when none does.
        return _vpnServerProvider.PublicServers.FirstOrDefault(x => x.CityCode == cityCode);
    }

    private void UpdateCurrentState(VpnState state)
    {
        // A new attempt resets the expected city, even to null when the attempt has no server.
        if (state.ConnectionStatus is VpnConnectionStatus.Connecting or VpnConnectionStatus.GettingCredentials)
        {
            _lastConnectingCityCode = state.Server?.CityCode;
        }

        // With no expected city yet, the first state that has a server sets it.
        if (_lastConnectingCityCode is null && state.Server is not null)
        {
            _lastConnectingCityCode = state.Server.CityCode;
        }

        // Example: with "A" expected, a late Connected for "B" is skipped. A state with no server
        // is skipped while "A" is expected, but adopted when the expected city is null, because
        // null equals null.
        if (state.Server?.CityCode == _lastConnectingCityCode)
        {
            CurrentState = state;
        }

        // The connection ended without a server — record it and always apply
        // the state so the UI does not stay on a stale server.
        if (state.Server is null && state.ConnectionStatus == VpnConnectionStatus.Disconnected)
        {
            // Makes UpdateState discard daemon Connecting reports until the next
            // GettingCredentials update.
            _connectionEndedByPipeline = true;
            CurrentState = state;
        }
    }
}
