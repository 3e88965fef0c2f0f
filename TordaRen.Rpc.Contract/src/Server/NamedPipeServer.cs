/*
 * Runs the server side of a named-pipe RPC endpoint. ExecuteAsync hands ReadWrite to the stream
 * pool, and the pool calls it with each pipe it holds exclusively. ReadWrite passes Serve as the
 * handler to the pipe's TryReadWrite, using the private read-write channel and the server read
 * timeout, and sends any failure to HandleReadWriteError. Serve picks one of the request servers
 * given to the constructor by asking each whether the request fits. It turns every exception it
 * catches into a server-error response rather than letting it reach the pipe loop.
 */
using System.Reflection;
using TordaRen.ProcessCommunication.Common.Exceptions;
using TordaRen.ProcessCommunication.Common.Extensions;
using TordaRen.Rpc.Contract.Common;
using TordaRen.Rpc.Contract.Constants;
using TordaRen.Rpc.Contract.Extensions;
using TordaRen.Rpc.Contract.Factory;
using TordaRen.Rpc.Contract.Pipes;
using TordaRen.Rpc.Contract.Pipes.ReadWrite;
using Microsoft.Extensions.Logging;

namespace TordaRen.Rpc.Contract.Server;

public sealed class NamedPipeServer
{
    private readonly PipePublicName _namePublic;
    private readonly IServerStreamPool _pool;
    private readonly IPrivateReadWrite _privateReadWrite;
    /// <summary>
    /// Copied to an array once in the constructor, so every request searches the same fixed list in
    /// the same order.
    /// </summary>
    private readonly IServeRequest<IpcRequest, IpcResponse>[] _servers;
    private readonly ILogger<NamedPipeServer> _logger;

    public NamedPipeServer(
        PipePublicName namePublic,
        IServerStreamPool pool,
        IPrivateReadWrite privateReadWrite,
        IEnumerable<IServeRequest<IpcRequest, IpcResponse>> servers,
        ILogger<NamedPipeServer> logger)
    {
        _namePublic = namePublic;
        _pool = pool;
        _privateReadWrite = privateReadWrite;
        _servers = servers.ToArray();
        _logger = logger;
    }

    public PipePublicName Name => _namePublic;

    internal ILogger<NamedPipeServer> Logger => _logger;

    /// <summary>
    /// Completes only when the pool's Start completes; the pool gets this server's public name and
    /// ReadWrite wrapped as UseExclusive.
    /// </summary>
    public async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await _pool.Start(
            _namePublic,
            new UseExclusive(ReadWrite),
            stoppingToken).ConfigureAwait(false);
    }

    private async Task ReadWrite(PipeStreamExclusive pipe, CancellationToken stoppingToken)
    {
        await pipe.TryReadWrite(
            _privateReadWrite,
            PipeStreamConfig.ServerPrivateTimeoutRead,
            Serve,
            stoppingToken)
            .UnwrapAsync(HandleReadWriteError)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Read failures on a pipe that is not broken are logged only at trace level and answered with
    /// true; every other pipe error goes through the Log extension and is answered with false.
    /// </summary>
    private bool HandleReadWriteError(PipeOperationException ex)
    {
        if (ex is PipeReadException && !ex.IsPipeBroken)
        {
            _logger.LogTrace(ex, ex.Message);
            return true;
        }

        _logger.Log(ex);
        return false;
    }

    private async Task<IpcResponse> Serve(IpcRequest request, CancellationToken stoppingToken)
    {
        try
        {
            _logger.LogTrace(
                "pipe '{PipeName}': Got serve request on Type: {MessageType}; headers: {@Headers}; args: ({@Args});",
                _namePublic.BaseName,
                request.MessageType,
                request.Headers,
                request.Arguments);

            // The server that Find returns for the IsFit check handles the request; when several
            // servers fit, the constructor's order and Find decide which one is used.
            IServeRequest<IpcRequest, IpcResponse>? server = _servers.Find(t => t.IsFit(request));

            if (server is null)
            {
                // Thrown inside the try, so the catch-all below logs it and returns it as a
                // server-error response that lists the available server types.
                throw new NotImplementedException($@"
                    '{request.MessageType}' is not fit for any supported request servers: 
                    {_servers.SelectAs(s => s.GetType()).GetReadableNames(", ")}.
                    Make sure required 'IServeRequest' is included when constructing 
                    '{nameof(NamedPipeServer)}'");
            }

            return await server.Serve(request, stoppingToken).ConfigureAwait(false);
        }
        catch (TargetInvocationException e)
        {
            // Reflection wraps the real failure, so the response carries InnerException and falls
            // back to the wrapper only when there is no inner exception.
            _logger.LogError(
                e,
                "pipe '{PipeBaseName}': Failed Serving request on Type: {MessageType}; headers: {@Headers}; error: {ErrorMessage}.",
                _namePublic,
                request.MessageType,
                request.Headers,
                e.Message);

            return IpcResponse.ServerError(e.InnerException ?? e);
        }
        catch (Exception e)
        {
            _logger.LogError(
                e,
                "pipe '{PipeBaseName}': Failed serving request. Type: {MessageType}; headers: {@Headers}; error: {ErrorMessage}.",
                _namePublic,
                request.MessageType,
                request.Headers,
                e.Message);

            // Any other failure, including the missing-server case above, becomes a server-error
            // response, so exceptions from a server do not leave Serve.
            return IpcResponse.ServerError(e);
        }
    }
}
