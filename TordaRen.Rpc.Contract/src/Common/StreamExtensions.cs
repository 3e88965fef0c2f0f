/*
 * Reads an exact byte count from a pipe into a caller's buffer, polling while no data arrives, and
 * writes a counted prefix of a buffer; the framing helpers in PipeStreamExtensions build on both.
 */
using TordaRen.Rpc.Contract.Pipes;
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace TordaRen.Rpc.Contract.Common;

public static class StreamExtensions
{ 
    private const int WaitDelay = 16;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static async Task<byte[]> Read(this PipeStream stream, byte[] buffer, int count, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var offset = 0;
        var remaining = count;
        var timeoutMilliseconds = timeout.TotalMilliseconds;
        while (offset < count)
        { 
            var readByteCount = await stream.ReadAsync(buffer, offset, remaining, cancellationToken).ConfigureAwait(false);
            // An empty read means no data yet; each 16 ms wait spends budget, never refilled when
            // bytes arrive. A 50 ms timeout goes 34, 18, 2, -14, so the fifth empty read returns
            // null.
            if (readByteCount == 0)
            {
                if (timeoutMilliseconds <= 0)
                {
                    return null;
                }
                timeoutMilliseconds -= WaitDelay;
                await Task.Delay(WaitDelay, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                offset += readByteCount;
                remaining -= readByteCount;
            }
        }
        // The caller's own buffer comes back, its first count bytes filled.
        return buffer;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static async Task Write(this PipeStream stream, byte[] buffer, int bufferLength, CancellationToken cancellationToken)
    {
        await stream.WriteAsync(buffer, 0, bufferLength, cancellationToken).ConfigureAwait(false);
    }
}
