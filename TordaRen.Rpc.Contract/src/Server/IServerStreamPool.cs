using TordaRen.Rpc.Contract.Pipes;

namespace TordaRen.Rpc.Contract.Server;

public interface IServerStreamPool
{
    Task Start(PipePublicName namePublic, UseExclusive use, CancellationToken token);
    NamedPipeServer GetPipeServer(PipePublicName namePublic, IEnumerable<IServeRequest<IpcRequest, IpcResponse>> servers);
}
