namespace TordaRen.Rpc.Handshake.Interfaces;

/// <summary>
/// Client side of the handshake: dials the public pipe and returns the encrypted private channel.
/// </summary>
public interface IRpcHandshakeClient
{
    Task<RpcHandshakeResult> Connect(string publicPipeName, CancellationToken cancellationToken);
}
