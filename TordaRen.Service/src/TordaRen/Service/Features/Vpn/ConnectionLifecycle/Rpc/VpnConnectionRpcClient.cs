/*
 * Turns in-process messenger messages into RPC calls to the app. State changes and errors go
 * through Publish, which shares one superseding wait, while TCP session resets wait separately
 * under their own timeout. Every send first gets a pinged proxy from the provider, and disposing
 * cancels all pending waits.
 */
using TordaRen.Common;
using TordaRen.Common.Extensions;
using TordaRen.Rpc.Contract.Entities.Connection;
using TordaRen.Rpc.Contracts.VpnLifecycle;
using TordaRen.Rpc.Handshake.Interfaces;
using TordaRen.Service.Features.Vpn.SharedEvents;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;

namespace TordaRen.Service.Features.Vpn.ConnectionLifecycle.Rpc;

/// <summary>
/// Delivers service->app lifecycle notifications. Each notification waits for a live app
/// proxy before it is sent; a notification that cannot be delivered in time is dropped
/// and logged.
/// </summary>
public sealed class VpnConnectionRpcClient : IVpnConnectionRpcClient, IRecipient<ConnectionStateChangedMessage>, IRecipient<TcpSessionsResetMessage>, IAsyncDisposable
{
    /// <summary>
    /// This timeout bounds only the reset notification; progress notifications wait until they are
    /// superseded or the client is disposed.
    /// </summary>
    private static readonly TimeSpan TcpSessionsResetTimeout = TimeSpan.FromSeconds(5);

    private readonly VpnAppProxyProvider _proxy;
    private readonly ILogger<VpnConnectionRpcClient> _logger;
    /// <summary>
    /// Shared by error and state notifications alike, so a state change can drop a pending error,
    /// and an error can drop a pending state change.
    /// </summary>
    private readonly ExclusiveTokenSource _wait = new();
    private readonly CancellationTokenSource _disposeCts = new();

    public VpnConnectionRpcClient(
        IMessenger messenger,
        IRpcHandshakeClient handshake,
        ILoggerFactory loggerFactory)
    {
        _proxy = new VpnAppProxyProvider(handshake, loggerFactory);
        _logger = loggerFactory.CreateLogger<VpnConnectionRpcClient>();

        // RegisterAll subscribes this instance to both message types for which it implements
        // IRecipient.
        messenger.RegisterAll(this);
    }

    public void Receive(ConnectionStateChangedMessage message)
    {
        // A message carrying an error is sent only as an error notification, with a null detail
        // turned into empty text, and its status is not reported.
        if (message.Error is { } vpnError)
            PublishError(new ConnectionErrorOccurred(vpnError, message.CityCode, message.ErrorDetail ?? string.Empty))
                .SafeIgnore(_logger, LogLevel.Error);
        else
            CallbackStatusChanged(message).SafeIgnore(_logger, LogLevel.Error);
    }

    public void Receive(TcpSessionsResetMessage message)
        => PublishTcpSessionsReset().SafeIgnore(_logger, LogLevel.Error);

    public Task PublishError(ConnectionErrorOccurred message)
    {
        _logger.LogInformation("Calling back VpnErrorOccurred for city '{CityCode}'", message.LastConnectionCityCode);

        return Publish(proxy => proxy.NotifyConnectionError(message), $"error {message.Error}");
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first lets pending waits end through the shutdown branch instead of being
        // logged as drops. Only then are the token sources and the proxy disposed.
        await _disposeCts.CancelAsync().ConfigureAwait(false);
        _wait.Dispose();

        await _proxy.DisposeAsync().ConfigureAwait(false);

        _disposeCts.Dispose();
    }

    private async Task PublishTcpSessionsReset()
    {
        // Not superseded by progress notifications, but gives up when no live app
        // appears within the timeout.
        using var timeout = new CancellationTokenSource(TcpSessionsResetTimeout);
        await WaitAndSend(proxy => proxy.NotifyTcpSessionsReset(), "tcp sessions reset", timeout.Token,
                $"no live app within {TcpSessionsResetTimeout.TotalSeconds:0}s")
            .ConfigureAwait(false);
    }

    private Task CallbackStatusChanged(ConnectionStateChangedMessage message)
    {
        _logger.LogInformation(
            "Calling back VpnStatusChanged with VPN state {VpnState} for city '{CityCode}'",
            message.Status,
            message.CityCode);

        var notification = new VpnConnectionState(message.CityCode, message.Status);

        return Publish(proxy => proxy.NotifyConnectionStateChanged(notification), $"state {notification.ConnectionStatus}");
    }

    /// <summary>
    /// Progress notifications supersede each other: a newer one cancels the wait of a
    /// pending one instead of queuing behind it.
    /// </summary>
    private Task Publish(Action<IVpnLifecycleNotificationsRpc> send, string description)
        => WaitAndSend(send, description, _wait.CancelAndGetFreshToken(), "superseded before the app could take it");

    /// <summary>
    /// Example: a second state change arrives while the first is still waiting on token A. Taking a
    /// fresh token cancels A, so the first wait throws while _disposeCts is not cancelled. The
    /// first notification is logged as superseded, and the second goes ahead.
    /// </summary>
    private async Task WaitAndSend(Action<IVpnLifecycleNotificationsRpc> send, string description, CancellationToken waitToken, string dropReason)
    {
        try
        {
            // The wait ends on whichever comes first: the caller's token (superseded or timed out)
            // or disposal.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(waitToken, _disposeCts.Token);
            var proxy = await _proxy.WaitForLiveProxy(linked.Token).ConfigureAwait(false);
            send(proxy);
        }
        catch (OperationCanceledException) when (!_disposeCts.IsCancellationRequested)
        {
            _logger.LogInformation("Dropped {Notification} — {Reason}", description, dropReason);
        }
        catch (OperationCanceledException)
        {
            // Client disposed — shutting down.
        }
        catch (Exception e)
        {
            // An exception thrown by send is logged once, and the notification is not retried.
            _logger.LogWarning(e, "Sending {Notification} failed", description);
        }
    }
}
