/*
 * Keeps an RPC client on the app's pipe and hands out a notifications proxy only after a ping
 * through it succeeds, retrying every three seconds until cancelled.
 */
using TordaRen.Rpc.Client;
using TordaRen.Rpc.Contract.Constants;
using TordaRen.Rpc.Contracts.VpnLifecycle;
using TordaRen.Rpc.Handshake.Interfaces;
using Microsoft.Extensions.Logging;

namespace TordaRen.Service.Features.Vpn.ConnectionLifecycle;

public sealed class VpnAppProxyProvider : IAsyncDisposable
{
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(3);

    private readonly RpcClient _client;
    private readonly ILogger _logger;
    private readonly Lock _pingGate;

    // Concurrent callers share one in-flight ping.
    private Task? _ping;

    public VpnAppProxyProvider(IRpcHandshakeClient handshake, ILoggerFactory loggerFactory)
    {
        _client = new RpcClient(
            new RpcClientOptions(PipeServerNames.AppRpcPipeName),
            handshake,
            loggerFactory.CreateLogger<RpcClient>());
        _logger = loggerFactory.CreateLogger<VpnAppProxyProvider>();
        _pingGate = new Lock();
    }

    public async Task<IVpnLifecycleNotificationsRpc> WaitForLiveProxy(CancellationToken cancellationToken)
    {
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                var proxy = await _client.GetProxy<IVpnLifecycleNotificationsRpc>(cancellationToken).ConfigureAwait(false);
                await Ping(proxy, cancellationToken).ConfigureAwait(false);
                return proxy;
            }
            catch (Exception e) when (!cancellationToken.IsCancellationRequested)
            {
                _logger.LogDebug("App unavailable: {Reason}", e.Message);
                await Task.Delay(RetryDelay, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    private Task Ping(IVpnLifecycleNotificationsRpc proxy, CancellationToken cancellationToken)
    {
        Task pending;
        // A finished ping is replaced by a new one on the current proxy; an unfinished one is
        // joined even if it was started on another proxy.
        using (_pingGate.EnterScope())
            pending = _ping is null || _ping.IsCompleted
                ? _ping = proxy.Ping()
                : _ping;

        // WaitAsync lets one caller stop waiting on cancellation while the shared ping keeps
        // running for the others.
        return pending.WaitAsync(cancellationToken);
    }

    public async ValueTask DisposeAsync()
    {
        if (_client is not null)
            await _client.DisposeAsync().ConfigureAwait(false);
    }
}
