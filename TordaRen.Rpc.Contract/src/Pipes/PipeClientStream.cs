using System.IO.Pipes;
using TordaRen.Rpc.Contract.PInvoke;

namespace TordaRen.Rpc.Contract.Pipes;

/// <summary>
/// A pipe client that serves particular message exchange.
/// Requests are sent through <see cref="NamedPipeClientStream"/>, w/o pooling.
/// </summary>
public sealed class PipeClientStream : PipeStream, IDisposable
{
	public PipeClientStream(NamedPipeClientStream stream)
	{
		_stream = stream;
	}

	protected override System.IO.Pipes.PipeStream Stream => _stream;

	/// <summary>
	/// This stream owns the wrapped client stream and disposes it.
	/// </summary>
	public override void Dispose()
	{
		_stream.Dispose();
	}

	public Task Connect(CancellationToken ct)
	{
		return _stream.ConnectAsync(ct);
	}

	/// <summary>
	/// Returns null instead of throwing when the Win32 lookup fails.
	/// </summary>
	protected override int? GetForeignProcessId()
	{
		if (Win32.GetNamedPipeServerProcessId(_stream.SafePipeHandle, out var serverProcId))
			return serverProcId;

		return null;
	}

	private readonly NamedPipeClientStream _stream;
}
