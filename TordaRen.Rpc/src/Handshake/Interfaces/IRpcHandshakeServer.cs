using TordaRen.Rpc.Contract.Pipes;

namespace TordaRen.Rpc.Handshake.Interfaces;

/// <summary>
/// Server side of the handshake on a connected public pipe; null when the client is refused.
/// </summary>
public interface IRpcHandshakeServer
{
    Task<RpcHandshakeResult?> Accept(PipeServerStream connectedPublicPipe, CancellationToken cancellationToken);
}
