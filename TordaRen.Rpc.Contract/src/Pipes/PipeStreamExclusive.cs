/*
 * Holds a pooled connection for one request/response exchange. TryWriteRead sends a request and
 * awaits the reply. TryReadWrite receives a request, builds the reply and sends it back. Every
 * read and write gets SetBroken as its I/O failure callback, so an IOException marks the
 * connection broken. Disposing the wrapper releases the connection for the next TryEnter.
 */
using System.IO;
using TordaRen.Rpc.Contract.Common;
using TordaRen.Rpc.Contract.Data;
using TordaRen.Rpc.Contract.Extensions;
using TordaRen.Rpc.Contract.Pipes.ReadWrite;

namespace TordaRen.Rpc.Contract.Pipes;

public sealed class PipeStreamExclusive: IDisposable
{
    public PipeStreamConnected PipeConnected { get; }
    internal PipeStreamExclusive(PipeStreamConnected pipeConnected)
    {
        PipeConnected = pipeConnected;
    }

    
    public async Task<Result<IpcResponse, PipeOperationException>> TryWriteRead(IPrivateReadWrite readWrite, TimeSpan timeoutRead, IpcRequest message, CancellationToken stopToken)
    {
        // The steps are chained on the Result: write the request, wait for the peer to drain the
        // pipe, then read the response within timeoutRead.
        return await (await readWrite.TryWrite(PipeConnected.Stream, message, SetBroken, stopToken).ConfigureAwait(false))
            .Select(b => PipeConnected.Stream.TryWaitForPipeDrain(SetBroken))
            .SelectAsync(async b => await readWrite.TryRead<IpcResponse>(PipeConnected.Stream, timeoutRead, SetBroken, stopToken).ConfigureAwait(false))
            .ConfigureAwait(false);
    }

    public async Task<Result<bool, PipeOperationException>> TryReadWrite(IPrivateReadWrite readWrite, TimeSpan timeoutRead, GetResponse<IpcRequest, IpcResponse> getResponse, CancellationToken stopToken)
    {
        var requestResult = await readWrite.TryRead<IpcRequest>(PipeConnected.Stream, timeoutRead, SetBroken, stopToken).ConfigureAwait(false);
        // getResponse receives the request read above through SelectAsync, and its outcome feeds
        // the write step.
        var responseResult = await requestResult
            .SelectAsync(async request => await getResponse.TryGet(request, stopToken).ConfigureAwait(false))
            .ConfigureAwait(false);
        var writeResult = await responseResult
            .SelectAsync(async response => await readWrite.TryWrite(PipeConnected.Stream, response, SetBroken, stopToken).ConfigureAwait(false))
            .ConfigureAwait(false);
        return writeResult.Select(v => PipeConnected.Stream.TryWaitForPipeDrain(SetBroken));
    }

    private void SetBroken(IOException ex)
    {
        PipeConnected.SetBroken();
    }
    
    public void Dispose() => PipeConnected.Release();
}
