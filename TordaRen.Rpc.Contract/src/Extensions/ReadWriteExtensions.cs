/*
 * Wraps pipe reads and writes so callers get a Result instead of exceptions, and reports a broken
 * pipe through a callback.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using TordaRen.Rpc.Contract.Pipes;
using TordaRen.Rpc.Contract.Pipes.ReadWrite;
using TordaRen.Rpc.Contract.Pipes.Shared;

namespace TordaRen.Rpc.Contract.Extensions;

internal static class ReadWriteExtensions
{
    internal static async Task<Result<bool, PipeOperationException>> TryWrite<T>(this IWrite iWrite, PipeStream stream, T message, Action<IOException> onBroken,
        CancellationToken cancellationToken)
    {
        try
        {
            // The Result from Write passes through unchanged; any exception is converted below.
            return await iWrite.Write(stream, message, cancellationToken).ConfigureAwait(false);
        }
        catch (IOException e)
        {
            // Only an IOException counts as a broken pipe, so only this path calls onBroken before
            // returning the failure.
            onBroken(e);
            return new PipeWriteException(e);
        }
        catch (Exception e)
        {
            return new PipeWriteException(e);
        }
    }
    
    internal static async Task<Result<T, PipeOperationException>> TryRead<T>(this IRead iRead, PipeStream stream, TimeSpan timeoutRead, Action<IOException> onBroken, 
        CancellationToken cancellationToken)
    {
        try
        {
            var message = await iRead.Read<T>(stream, timeoutRead, cancellationToken).ConfigureAwait(false);

            // A null from Read becomes a PipeReadException instead of a successful Result.
            return message != null 
                ? message 
                : new PipeReadException("Unexpected message format or no data or timeout");
        }
        catch (IOException e)
        {
            onBroken(e);
            return new PipeReadException(e);
        }
        catch (Exception e)
        {
            // Other exceptions become failures without calling onBroken.
            return new PipeReadException(e);
        }
    }
}
