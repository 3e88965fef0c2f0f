/*
 * Hosts one public named pipe. A background loop creates a fresh pipe instance, waits for a
 * client, and hands the connection to its own task so it can listen again at once. Each connection
 * optionally waits for a concurrency slot, runs the handshake, and then serves JSON-RPC over the
 * encrypted stream. Every connection shares the same target objects. One cancellation source,
 * canceled in DisposeAsync, stops the loop and closes live sessions, and Start must be called once
 * before anything is accepted.
 */
using System.Collections.Immutable;
using System.IO.Pipes;
using System.Security.Principal;
using TordaRen.Rpc.Contract.Common.Extensions;
using TordaRen.Rpc.Contract.Constants;
using TordaRen.Rpc.Contract.Pipes;
using TordaRen.Rpc.Handshake;
using TordaRen.Rpc.Handshake.Interfaces;
using Microsoft.Extensions.Logging;
using StreamJsonRpc;

namespace TordaRen.Rpc.Hosting;

/// <summary>
/// Accepting host for one control-plane ingress (client-facing pipe + handshake + JSON-RPC targets).
/// </summary>
public sealed class RpcServerHost : IAsyncDisposable
{
    private readonly RpcServerOptions _options;
    private readonly IRpcHandshakeServer _handshake;
    /// <summary>
    /// This is a snapshot taken at construction; the same instances serve every concurrent
    /// connection.
    /// </summary>
    private readonly IReadOnlyList<object> _targets;
    private readonly ILogger<RpcServerHost> _logger;
    /// <summary>
    /// Its token drives the accept loop and every connection, and only DisposeAsync cancels it.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// It is null until Start, acts as the started flag and is awaited by DisposeAsync.
    /// </summary>
    private Task? _runLoop;
    private readonly SemaphoreSlim? _connectionLimiter;

    /// <summary>Creates a host bound to one <see cref="RpcServerOptions"/> and handshake pipeline.</summary>
    public RpcServerHost(
        RpcServerOptions options,
        IRpcHandshakeServer handshake,
        IEnumerable<object> targets,
        ILogger<RpcServerHost> logger)
    {
        _options = options;
        _handshake = handshake;
        _targets = targets.ToArray();
        _logger = logger;
        // Only a positive cap creates a limiter; zero leaves connections unthrottled.
        if (options.MaxConcurrentConnections > 0)
        {
            _connectionLimiter = new SemaphoreSlim(options.MaxConcurrentConnections);
        }
    }

    /// <summary>Starts the accept loop; throws if the host is already started.</summary>
    public Task Start(CancellationToken cancellationToken = default)
    {
        if (_runLoop is not null)
        {
            throw new InvalidOperationException("RpcServerHost is already started.");
        }

        // The caller's token only affects scheduling; the loop stops on the host's own token.
        _runLoop = Task.Run(() => RunAcceptLoop(_cts.Token), cancellationToken);
        _logger.LogInformation(
            "RpcServerHost started on pipe '{PipeName}' with {TargetCount} target(s).",
            _options.PipeName,
            _targets.Count);
        return Task.CompletedTask;
    }

    private async Task RunAcceptLoop(CancellationToken stopToken)
    {
        while (!stopToken.IsCancellationRequested)
        {
            // Because MaxAllowedServerInstances permits multiple instances, a new instance can
            // wait for the next client while earlier clients are still being served.
            NamedPipeServerStream raw = CreatePublicPipe();
            Task connectTask = raw.WaitForConnectionAsync(stopToken);

            // Suppressing throws lets cancellation and faults be read from the token and task
            // state below.
            await connectTask.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);

            // Cancellation wins over a fault: the unused instance is disposed and the loop ends.
            if (stopToken.IsCancellationRequested)
            {
                await raw.DisposeAsync().ConfigureAwait(false);
                return;
            }

            if (connectTask.IsFaulted)
            {
                await raw.DisposeAsync().ConfigureAwait(false);
                _logger.LogError(connectTask.Exception,
                    "RpcServerHost: accept on '{PipeName}' failed.", _options.PipeName);
                // The backoff keeps a repeating accept failure from spinning, and it ends early on
                // stop.
                await Task.Delay(PipeStreamConfig.ServerAcceptBackoffDelay, stopToken)
                    .ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
                continue;
            }

            // With CancellationToken.None the handler always runs, so it always disposes the pipe
            // it now owns; the loop does not await it.
            _ = Task.Run(() => HandleConnectionAsync(new PipeServerStream(raw), stopToken), CancellationToken.None);
        }
    }

    private async Task HandleConnectionAsync(PipeServerStream publicPipe, CancellationToken stopToken)
    {
        using var publicReusable = publicPipe;
        if (_connectionLimiter is not null)
        {
            try
            {
                // The slot is awaited after the client has connected; a cancellation here returns
                // before the try, so no unacquired permit is released.
                await _connectionLimiter.WaitAsync(stopToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }

        try
        {
            RpcHandshakeResult? handshakeResult;
            try
            {
                // A throw or a null result drops the client. Cancellation caused by stop returns
                // quietly, while any other exception is logged as a warning.
                handshakeResult = await _handshake.Accept(publicReusable, stopToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stopToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "RpcServerHost: handshake threw; closing connection.");
                return;
            }

            if (handshakeResult is null)
            {
                _logger.LogDebug("RpcServerHost: handshake rejected connection.");
                return;
            }

            await using var resultDispose = handshakeResult;
            await ServeOneClientAsync(handshakeResult, stopToken).ConfigureAwait(false);
        }
        finally
        {
            // This is reached only after a permit was taken, so each slot is released once.
            _connectionLimiter?.Release();
        }
    }

    private async Task ServeOneClientAsync(RpcHandshakeResult handshakeResult, CancellationToken stopToken)
    {
        // Targets are added before StartListening because StreamJsonRpc rejects new local targets
        // once listening has started.
        var rpc = new JsonRpc(handshakeResult.Stream);
        try
        {
            foreach (var target in _targets)
            {
                rpc.AddLocalRpcTarget(target);
            }

            rpc.StartListening();

            // Disposing on host stop ends Completion, so the session does not outlive shutdown.
            using var stopReg = stopToken.Register(() =>
            {
                try
                {
                    rpc.Dispose();
                }
                catch
                {
                    // Best effort when per-connection shutdown races host shutdown.
                }
            });

            try
            {
                // Errors raised during shutdown are logged at debug level and others as warnings;
                // in both cases the method completes normally.
                await rpc.Completion.ConfigureAwait(false);
            }
            catch (Exception ex) when (stopToken.IsCancellationRequested)
            {
                _logger.LogDebug(ex, "RpcServerHost: connection closed during shutdown.");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "RpcServerHost: connection from {ForeignProcess} ended with error.",
                    handshakeResult.ForeignProcessInfo);
            }
        }
        finally
        {
            rpc.Dispose();
        }
    }

    private NamedPipeServerStream CreatePublicPipe()
    {
        // The running identity, or LocalSystem if it has no user SID, gets CreateNewInstance so
        // the loop can keep adding instances.
        var grant = WindowsIdentity.GetCurrent().User
                    ?? new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        // With the default options, read/write access includes every authenticated user.
        var ps = new PipeSecurity()
            .WithAllowReadWrite(_options.AllowedSids)
            .With(new PipeAccessRule(grant,
                PipeAccessRights.CreateNewInstance,
                System.Security.AccessControl.AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(
            _options.PipeName,
            PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            inBufferSize: 256,
            outBufferSize: 256,
            ps,
            HandleInheritability.None);
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        try
        {
            // Canceling first stops the accept loop and fires every live session's dispose
            // callback.
            await _cts.CancelAsync().ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        }
        catch
        {
            // Expected when host is already tearing down.
        }

        if (_runLoop is not null)
        {
            try
            {
                // Only the accept loop is awaited; connection handler tasks are not tracked here.
                await _runLoop.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
            }
            catch
            {
                // Expected when host is already tearing down.
            }
        }

        _cts.Dispose();
        _connectionLimiter?.Dispose();
    }
}

/// <summary>Public pipe name and optional client admission caps.</summary>
public sealed class RpcServerOptions(
    string pipeName)
{
    /// <summary>Name of the public named pipe.</summary>
    public string PipeName { get; } = pipeName;

    /// <summary>Identities granted read/write access on the public pipe.</summary>
    public ImmutableArray<SecurityIdentifier> AllowedSids { get; } = DefaultAllowedSids();

    /// <summary>Maximum concurrent inbound clients serviced after handshake; 0 means no limit.</summary>
    public int MaxConcurrentConnections => 0;

    /// <summary>Builds the default set of identities granted access to the public pipe.</summary>
    public static ImmutableArray<SecurityIdentifier> DefaultAllowedSids() => [
        new(WellKnownSidType.LocalSystemSid, null),
        new(WellKnownSidType.BuiltinAdministratorsSid, null),
        new(WellKnownSidType.AuthenticatedUserSid, null),
    ];
}
