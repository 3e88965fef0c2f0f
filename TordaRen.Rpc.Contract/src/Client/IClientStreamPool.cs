using TordaRen.Rpc.Contract.Pipes;

namespace TordaRen.Rpc.Contract.Client;

/// <summary>
/// Hands out one <see cref="PipeClient"/> per server pipe; the clients share the connected pipes.
/// </summary>
public interface IClientStreamPool
{
    PipeClient GetClient(PipePublicName name);
}
