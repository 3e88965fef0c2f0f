using TordaRen.Rpc.Contract.Pipes;
using TordaRen.Rpc.Contract.Server;

namespace TordaRen.Rpc.Contract.Client;

public sealed class PipeClientSettings
{
    public PipePublicName[] PipeNamesObserved { get; set; } = [];

    /// <summary>
    /// The same settings, also observing the pipe this process serves itself.
    /// </summary>
    public PipeClientSettings WithServer(PipeServerSettings server) => new()
    {
        PipeNamesObserved = !string.IsNullOrEmpty(server.ServerNamePublic.BaseName) && !PipeNamesObserved.Contains(server.ServerNamePublic)
            ? [.. PipeNamesObserved, server.ServerNamePublic]
            : PipeNamesObserved
    };
}
