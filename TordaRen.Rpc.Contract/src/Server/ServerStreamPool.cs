/*
 * Drives the server side of pipe connections. Start builds one connector that creates
 * access-controlled server streams under random names, runs six RunSingle loops in parallel and
 * waits for all of them. Each loop either reenters a pipe held by the connected-pipe pool or
 * connects new ones within its own timeout. It then hands every pipe to the pool's exclusive-use
 * loop with the supplied callback. GetPipeServer builds a NamedPipeServer bound to this pool, and
 * that server reaches Start through ExecuteAsync.
 */
using TordaRen.ProcessCommunication.Common.Extensions;
using TordaRen.Rpc.Contract.Common;
using TordaRen.Rpc.Contract.Constants;
using TordaRen.Rpc.Contract.Encryption;
using TordaRen.Rpc.Contract.Factory;
using TordaRen.Rpc.Contract.Pipes;
using TordaRen.Rpc.Contract.Pipes.ReadWrite;
using Microsoft.Extensions.Logging;

namespace TordaRen.Rpc.Contract.Server;

public class ServerStreamPool : IServerStreamPool
{
    private readonly ILogger<ServerStreamPool> _logger;
    private readonly IPipeAllow _pipeAllow;
    private readonly IKeyStorage _keyStorage;
    private readonly IPublicReadWrite _publicReadWrite;
    private readonly IPrivateReadWrite _privateReadWrite;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ConnectedPipePool _pipePool;
    /// <summary>
    /// Used only on the thread running Start, to build the timeouts before the loops begin.
    /// </summary>
    private readonly Random _random;

    public ServerStreamPool(
        IPipeAllow pipeAllow,
        IKeyStorage keyStorage,
        IPublicReadWrite publicReadWrite,
        IPrivateReadWrite privateReadWrite,
        ILoggerFactory loggerFactory)
    {
        _pipeAllow = pipeAllow;
        _keyStorage = keyStorage;
        _publicReadWrite = publicReadWrite;
        _privateReadWrite = privateReadWrite;
        _loggerFactory = loggerFactory;
        _logger = _loggerFactory.CreateLogger<ServerStreamPool>();
        _pipePool = new ConnectedPipePool(_loggerFactory.CreateLogger<ConnectedPipePool>());
        _random = new Random();
    }

    public async Task Start(PipePublicName namePublic, UseExclusive use, CancellationToken token)
    {
        _logger.LogInformation(
            $"Local info: {_keyStorage.LocalProcessInfo}; " +
            $"trusted thumbprints: [{_keyStorage.TrustedCertHashes.Format()}]");

        // One connector is shared by all six loops, and its stream factory receives the SIDs that
        // IPipeAllow reports.
        IPipeConnect connect = new ServerPipeConnect(
            _keyStorage,
            _publicReadWrite,
            new GetRandomName(),
            new AccessControlledCreateServerStream(_pipeAllow.GetAllowedReadWrite()));

        const ushort maxConcurrentConnectTasks = 6;
        Task[] tasks = new Task[maxConcurrentConnectTasks];

        for (int i = 0; i < maxConcurrentConnectTasks; i++)
        {
            // Each loop gets the base connect timeout plus a random 0 to variation−1 milliseconds;
            // a 500 ms variation adds between 0 and 499 ms, so the six timeouts differ.
            var timeout = PipeStreamConfig.ServerPublicTimeoutConnect +
                          TimeSpan.FromMilliseconds(
                              _random.Next(
                                  (int)PipeStreamConfig.ServerPublicTimeoutConnectVariation
                                      .TotalMilliseconds));

            // If the token is already cancelled, Task.Run does not start the loop and WhenAll
            // below fails with a cancellation exception.
            tasks[i] = Task.Run(
                () => RunSingle(namePublic, connect, use, timeout, token),
                token);
        }

        // Completes once every loop has ended, which happens when stopToken is cancelled or an
        // exception escapes a loop.
        await Task.WhenAll(tasks).ConfigureAwait(false);
    }

    public NamedPipeServer GetPipeServer(
        PipePublicName namePublic,
        IEnumerable<IServeRequest<IpcRequest, IpcResponse>> servers)
    {
        return new NamedPipeServer(
            namePublic,
            this,
            _privateReadWrite,
            servers,
            _loggerFactory.CreateLogger<NamedPipeServer>());
    }

    private async Task RunSingle(
        PipePublicName namePublic,
        IPipeConnect connect,
        UseExclusive use,
        TimeSpan timeout,
        CancellationToken stopToken)
    {
        while (!stopToken.IsCancellationRequested)
        {
            // A fresh timer each iteration bounds only the connect attempt, and linking it with
            // stopToken lets a stop request abort that attempt too.
            using var cancelTimed = new CancellationTokenSource(timeout);
            CancellationTokenSource? cancelTimedOrStop =
                CancellationTokenSource.CreateLinkedTokenSource(cancelTimed.Token, stopToken);

            try
            {
                PipeStreamExclusive[]? connected = null;

                if (_pipePool.TryEnter(namePublic) is { } entered)
                {
                    connected = [entered];
                }

                // New connections are tried only when the pool has no pipe to reenter; failures
                // are logged at the level derived from the error and become null, so the loop
                // simply starts another iteration.
                connected ??= await _pipePool.TryConnectAll(
                        connect,
                        namePublic,
                        cancelTimedOrStop.Token)
                    .UnwrapAsync(err =>
                    {
                        _logger.Log(
                            err.Error.ToLogLevel(),
                            "pipe '{PipeName}', {LocalProcessInfo}; not connected from ({ForeignProcessInfo}): {ErrorMessage}. Exception thrown: {Exception}",
                            namePublic.BaseName,
                            _keyStorage.LocalProcessInfo,
                            err.ForeignProcessInfo,
                            err.Message,
                            err.Exception?.Message ?? "");

                        return null;
                    }).ConfigureAwait(false);

                foreach (PipeStreamExclusive pipe in connected ?? [])
                {
                    // Given stopToken rather than the timed token, so the connect timeout does not
                    // cut short the use of a connected pipe.
                    _pipePool.ExclusiveUseLoop(
                        pipe,
                        use,
                        stopToken);
                }
            }
            finally
            {
                cancelTimedOrStop?.Dispose();
            }
        }
    }
}
