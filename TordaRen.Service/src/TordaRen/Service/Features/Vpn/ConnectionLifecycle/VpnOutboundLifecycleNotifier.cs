using TordaRen.Common;
using TordaRen.Rpc.Contract.Entities.Connection;
using TordaRen.Rpc.Contracts.VpnLifecycle;
using TordaRen.Rpc.Handshake.Interfaces;
using Microsoft.Extensions.Logging;

namespace TordaRen.Service.Features.Vpn.ConnectionLifecycle;

/// <summary>
///     Daemon‑side owner of the single VPN→App lifecycle proxy. Keeping one shared
///     proxy (instead of one per producer) means one connection to the app
///     regardless of how many services publish.
/// </summary>
public sealed class VpnOutboundLifecycleNotifier : IAsyncDisposable
{
    /// <summary>
    ///     How long the daemon waits for a live app connection before giving up on a
    ///     reset. Beyond this window the notification is dropped.
    /// </summary>
    private static readonly TimeSpan TcpSessionsResetTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// The proxy provider is created and disposed here; callers never see it, so there is exactly
    /// one app connection for all publishers.
    /// </summary>
    private readonly VpnAppProxyProvider _proxy;
    private readonly ILogger<VpnOutboundLifecycleNotifier> _logger;
    /// <summary>
    /// Shared by state and error publishes only: each new publish cancels the wait of the previous
    /// one, so at most one such notification is pending at a time.
    /// </summary>
    private readonly ExclusiveTokenSource _wait;
    private readonly CancellationTokenSource _disposeCts;

    public VpnOutboundLifecycleNotifier(IRpcHandshakeClient handshake, ILoggerFactory loggerFactory)
    {
        _proxy = new VpnAppProxyProvider(handshake, loggerFactory);
        _logger = loggerFactory.CreateLogger<VpnOutboundLifecycleNotifier>();
        _wait = new ExclusiveTokenSource();
        _disposeCts = new CancellationTokenSource();
    }

    public Task PublishStateChanged(VpnConnectionState message)
        => Publish(proxy => proxy.NotifyConnectionStateChanged(message), $"state {message.ConnectionStatus}");

    public Task PublishError(ConnectionErrorOccurred message)
        => Publish(proxy => proxy.NotifyConnectionError(message), $"error {message.Error}");

    /// <summary>
    ///     Broadcasts that TCP sessions were reset so the app tears down its own
    ///     TCP sessions. Gives up when no app connection appears within
    ///     <see cref="TcpSessionsResetTimeout"/>.
    /// </summary>
    public async Task PublishTcpSessionsReset()
    {
        // Uses its own timeout instead of the shared token, so a later state or error publish
        // never cancels a pending reset, and a reset never supersedes them.
        using var timeout = new CancellationTokenSource(TcpSessionsResetTimeout);
        await WaitAndSend(
                proxy => proxy.NotifyTcpSessionsReset(),
                "tcp sessions reset",
                timeout.Token,
                $"no live app within {TcpSessionsResetTimeout.TotalSeconds:0}s")
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Getting a fresh token cancels the previous pending publish; if a state change is followed by
    /// an error before the app connects, only the error is sent.
    /// </summary>
    private Task Publish(Action<IVpnLifecycleNotificationsRpc> send, string description)
        => WaitAndSend(send, description, _wait.CancelAndGetFreshToken(), "superseded before the app could take it");

    /// <summary>
    ///     Sends as soon as the shared proxy has a live connection to the app.
    ///     These notifications are best‑effort: a newer publish supersedes a
    ///     pending one, and a dropped notification is only logged.
    /// </summary>
    private async Task WaitAndSend(Action<IVpnLifecycleNotificationsRpc> send, string description,
        CancellationToken waitToken, string dropReason)
    {
        try
        {
            // Linking with the dispose token lets shutdown end every pending wait, whichever token
            // the caller passed.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(waitToken, _disposeCts.Token);
            var rpc = await _proxy.WaitForLiveProxy(linked.Token).ConfigureAwait(false);
            send(rpc);
        }
        catch (OperationCanceledException) when (!_disposeCts.IsCancellationRequested)
        {
            _logger.LogInformation("Dropped {Notification} — {Reason}", description, dropReason);
        }
        catch (OperationCanceledException)
        {
            // Shutting down.
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Sending {Notification} failed", description);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancel first so pending waits finish before the wait source and proxy are disposed under
        // them.
        await _disposeCts.CancelAsync().ConfigureAwait(false);
        _wait.Dispose();
        await _proxy.DisposeAsync().ConfigureAwait(false);
    }
}
