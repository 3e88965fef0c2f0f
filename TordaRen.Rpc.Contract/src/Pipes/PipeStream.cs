/*
 * Abstract pipe endpoint that forwards array-based reads and writes to a System.IO.Pipes stream
 * supplied by a subclass, and caches the peer's process id once it is known.
 */
using System.IO.Pipes;
using Microsoft.Win32.SafeHandles;

namespace TordaRen.Rpc.Contract.Pipes;

public abstract class PipeStream : IDisposable
{
    private int? _foreignProcessId;
    
    protected abstract System.IO.Pipes.PipeStream Stream { get; }
    
    public abstract void Dispose();

    protected abstract int? GetForeignProcessId();
    
    /// <summary>
    /// ??= stores nothing for null, so GetForeignProcessId runs again on each access until it
    /// returns a value.
    /// </summary>
    public int? ForeignProcessId => _foreignProcessId ??= GetForeignProcessId();
    public SafePipeHandle SafePipeHandle => Stream.SafePipeHandle;

    /// <summary>
    /// offset and count must lie within buffer, or AsMemory throws before any I/O starts.
    /// </summary>
    public Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        => Stream.ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        => Stream.WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
    public void WaitForPipeDrain() => Stream.WaitForPipeDrain();
}
