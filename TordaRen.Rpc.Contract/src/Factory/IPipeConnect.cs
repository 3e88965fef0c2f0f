using TordaRen.Rpc.Contract.Pipes;

namespace TordaRen.Rpc.Contract.Factory;

/// <summary>
/// One side of the pipe handshake; on success, the private pipes connected to the peer.
/// </summary>
public interface IPipeConnect
{
    Task<Result<PipeStreamConnected[], ConnectErrorInfo>> TryConnect(PipePublicName name, CancellationToken token);
}
