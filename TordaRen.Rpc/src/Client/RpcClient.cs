using Microsoft.Extensions.Logging;
using StreamJsonRpc;
using TordaRen.Rpc.Handshake;
using TordaRen.Rpc.Handshake.Interfaces;

namespace TordaRen.Rpc.Client;

/// <summary>
/// One JSON-RPC connection to the pipe in <see cref="RpcClientOptions"/>, made by the handshake on first use and
/// made again after it drops. Proxies are cached per contract for as long as the connection lives.
/// </summary>
public sealed class RpcClient(RpcClientOptions options, IRpcHandshakeClient handshake, ILogger<RpcClient> logger) : IAsyncDisposable
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Dictionary<Type, object> _proxies = [];
    private RpcHandshakeResult? _connection;
    private JsonRpc? _rpc;
    private bool _disposed;

    /// <summary>
    /// A proxy for <typeparamref name="T"/> over a live connection; throws when the peer cannot be reached.
    /// </summary>
    public async Task<T> GetProxy<T>(CancellationToken cancellationToken) where T : class
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_rpc is null || _rpc.Completion.IsCompleted)
                await Reconnect(cancellationToken).ConfigureAwait(false);

            if (!_proxies.TryGetValue(typeof(T), out var proxy))
                _proxies[typeof(T)] = proxy = _rpc!.Attach<T>();
            return (T)proxy;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task Reconnect(CancellationToken cancellationToken)
    {
        await DropConnection().ConfigureAwait(false);

        var connection = await handshake.Connect(options.PipeName, cancellationToken).ConfigureAwait(false);
        var rpc = new JsonRpc(connection.Stream);
        rpc.StartListening();
        _connection = connection;
        _rpc = rpc;
        logger.LogInformation("Rpc client connected to '{PipeName}' ({ForeignProcess}).", options.PipeName, connection.ForeignProcessInfo);
    }

    private async Task DropConnection()
    {
        _proxies.Clear();
        _rpc?.Dispose();
        _rpc = null;
        if (_connection is not null)
            await _connection.DisposeAsync().ConfigureAwait(false);
        _connection = null;
    }

    public async ValueTask DisposeAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_disposed)
                return;
            _disposed = true;
            await DropConnection().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }
}
