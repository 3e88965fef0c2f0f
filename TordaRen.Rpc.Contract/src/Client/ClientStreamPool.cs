using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using TordaRen.Rpc.Contract.Encryption;
using TordaRen.Rpc.Contract.Factory;
using TordaRen.Rpc.Contract.Pipes;
using TordaRen.Rpc.Contract.Pipes.ReadWrite;

namespace TordaRen.Rpc.Contract.Client;

public sealed class ClientStreamPool : IClientStreamPool
{
    private readonly ConcurrentDictionary<PipePublicName, PipeClient> _clients = new();
    private readonly ConnectedPipePool _pipePool;
    private readonly IPipeConnect _connect;
    private readonly IPrivateReadWrite _privateReadWrite;
    private readonly ILoggerFactory _loggerFactory;

    public ClientStreamPool(IKeyStorage keyStorage, IPublicReadWrite publicReadWrite, IPrivateReadWrite privateReadWrite, ILoggerFactory loggerFactory)
    {
        _privateReadWrite = privateReadWrite;
        _loggerFactory = loggerFactory;
        _pipePool = new ConnectedPipePool(loggerFactory.CreateLogger<ConnectedPipePool>());
        _connect = new ClientPipeConnect(keyStorage, publicReadWrite, new LocalAnonymousCreateClientStream());
    }

    public PipeClient GetClient(PipePublicName name) =>
        _clients.GetOrAdd(name, n => new PipeClient(n, _pipePool, _connect, _privateReadWrite, _loggerFactory.CreateLogger<PipeClient>()));
}
