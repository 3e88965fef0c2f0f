using Microsoft.Extensions.Logging;
using TordaRen.Rpc.Contract.Constants;
using TordaRen.Rpc.Contract.Extensions;
using TordaRen.Rpc.Contract.Factory;
using TordaRen.Rpc.Contract.Pipes;
using TordaRen.Rpc.Contract.Pipes.ReadWrite;

namespace TordaRen.Rpc.Contract.Client;

/// <summary>
/// Sends requests to one server pipe over a pooled private pipe, connecting when none is free and
/// writing again when a pipe breaks under the exchange.
/// </summary>
public sealed class PipeClient
{
    private readonly PipePublicName _name;
    private readonly ConnectedPipePool _pipePool;
    private readonly IPipeConnect _connect;
    private readonly IPrivateReadWrite _privateReadWrite;
    private readonly ILogger<PipeClient> _logger;

    internal PipeClient(PipePublicName name, ConnectedPipePool pipePool, IPipeConnect connect, IPrivateReadWrite privateReadWrite, ILogger<PipeClient> logger)
    {
        _name = name;
        _pipePool = pipePool;
        _connect = connect;
        _privateReadWrite = privateReadWrite;
        _logger = logger;
    }

    public async Task<Result<IpcResponse, PipeOperationErrorInfo>> WriteRequestReadResponse(IpcRequest request, CancellationToken token)
    {
        var error = new PipeOperationErrorInfo();
        for (var attempt = 0; attempt <= PipeStreamConfig.ClientWriteRequestRetryCount; attempt++)
        {
            var pipe = _pipePool.TryEnter(_name) ?? await TryEstablishAdaptively(error, token).ConfigureAwait(false);
            if (pipe is null)
                return error;

            using (pipe)
            {
                error.ForeignInfo = pipe.PipeConnected.ForeignInfo;
                var exchange = await pipe.TryWriteRead(_privateReadWrite, PipeStreamConfig.ClientPrivateTimeoutRead, request, token).ConfigureAwait(false);
                var failure = exchange.UnwrapAs<PipeOperationException?>(_ => null, ex => ex);
                if (failure is null)
                {
                    var response = exchange.Unwrap(_ => IpcResponse.Nop);
                    return response.ErrorInfo is { } serverError ? error.SetLastException(serverError.IntoException()) : response;
                }

                error.SetLastException(failure);
                if (!failure.IsFitForRetry() || token.IsCancellationRequested)
                    return error;

                _logger.LogDebug("pipe '{PipeName}': exchange failed ({ExceptionType}), attempt {Attempt}.", _name.BaseName, failure.GetType().Name, attempt + 1);
            }
        }

        return error;
    }

    /// <summary>
    /// <see cref="PipeStreamConfig.ClientTaskCount"/> tasks each try up to <see cref="PipeStreamConfig.ClientLoopCount"/>
    /// times; the first pipe entered wins and the others go back to the pool.
    /// </summary>
    private async Task<PipeStreamExclusive?> TryEstablishAdaptively(PipeOperationErrorInfo error, CancellationToken token)
    {
        using var won = CancellationTokenSource.CreateLinkedTokenSource(token);
        var connectErrors = new List<ConnectErrorInfo>();
        var tasks = Enumerable.Range(0, PipeStreamConfig.ClientTaskCount)
            .Select(_ => Task.Run(() => TryConnectLoop(connectErrors, won.Token), CancellationToken.None))
            .ToArray();

        PipeStreamExclusive? result = null;
        foreach (var task in tasks.Interleaved(CancellationToken.None))
        {
            var pipe = await task.ConfigureAwait(false);
            if (pipe is null)
                continue;
            if (result is null)
            {
                result = pipe;
                await won.CancelAsync().ConfigureAwait(false);
            }
            else
            {
                pipe.Dispose();
            }
        }

        if (result is null)
        {
            lock (connectErrors)
                error.ConnectErrors = [.. connectErrors];
        }
        return result;
    }

    private async Task<PipeStreamExclusive?> TryConnectLoop(List<ConnectErrorInfo> connectErrors, CancellationToken token)
    {
        for (var loop = 0; loop < PipeStreamConfig.ClientLoopCount && !token.IsCancellationRequested; loop++)
        {
            var connected = await _pipePool.TryConnectOne(_connect, _name, token).ConfigureAwait(false);
            var pipe = connected.UnwrapAs<PipeStreamExclusive?>(p => p, e =>
            {
                lock (connectErrors)
                    connectErrors.Add(e);
                return null;
            });
            if (pipe is not null)
                return pipe;

            try
            {
                await Task.Delay(PipeStreamConfig.ClientConnectLoopPause, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
        return null;
    }
}
