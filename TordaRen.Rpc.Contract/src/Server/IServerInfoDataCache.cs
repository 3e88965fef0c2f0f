using TordaRen.Rpc.Contract.Pipes;

namespace TordaRen.Rpc.Contract.Server;

public interface IServerInfoDataCache
{
    Task<ServerInfoData?> Get(PipePublicName pipeName, CancellationToken ct);
}
