/*
 * Adapts a NamedPipeServerStream to the shared PipeStream base, so server-side pipes offer the
 * same read, write and peer-identity members as the other pipe ends.
 */
using System.IO.Pipes;
using TordaRen.Rpc.Contract.PInvoke;
using Microsoft.Win32.SafeHandles;

namespace TordaRen.Rpc.Contract.Pipes;

public sealed class PipeServerStream : PipeStream, IDisposable
{
    private readonly NamedPipeServerStream _stream;

    public PipeServerStream(NamedPipeServerStream stream)
    {
        _stream = stream;
    }

    protected override System.IO.Pipes.PipeStream Stream => _stream;

    public override void Dispose() => _stream.Dispose();

    public Task WaitForConnectionAsync(CancellationToken ct) => _stream.WaitForConnectionAsync(ct);

    /// <summary>
    /// Asks Windows for the connected client's process id. A failed call yields null, and the base
    /// class then retries on its next access.
    /// </summary>
    protected override int? GetForeignProcessId() => Win32.GetNamedPipeClientProcessId(_stream.SafePipeHandle, out var i) ? i : null;
}
