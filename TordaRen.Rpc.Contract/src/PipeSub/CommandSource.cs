/*
 * Sends a command to the first observed pipe whose server has registered that command type. The
 * pipe lookup supplies the names, the server info cache filters them by type, the stream pool
 * supplies a client per pipe, and LogOrThrow turns each error into either a skip or an exception.
 * A command is handled by at most one server, and if every pipe is skipped the call throws.
 */
using TordaRen.Rpc.Contract.Client;
using TordaRen.Rpc.Contract.Common;
using TordaRen.Rpc.Contract.Data;
using TordaRen.Rpc.Contract.Discovery.PipeLookup;
using TordaRen.Rpc.Contract.Extensions;
using TordaRen.Rpc.Contract.Pipes;
using Microsoft.Extensions.Logging;
using TordaRen.Rpc.Contract.Server;

namespace TordaRen.Rpc.Contract.PipeSub;

/// <summary>
///     Client - Sender of a command for which the server listens
/// </summary>
public sealed class CommandSource : ICommandSource
{
    private readonly IClientStreamPool _pool;
    private readonly IPipeLookup _pipeLookup;
    private readonly IServerInfoDataCache _serverInfoDataCache;
    private readonly ILogger<CommandSource> _logger;

    public CommandSource(IPipeLookup pipeLookup, IClientStreamPool pool,
        IServerInfoDataCache serverInfoDataCache, ILogger<CommandSource> logger)
    {
        _pipeLookup = pipeLookup;
        _pool = pool;
        _serverInfoDataCache = serverInfoDataCache;
        _logger = logger;
    }

    public async Task Command<TCommand>(TCommand command, CancellationToken token)
    {
        // The runtime type of the instance, not TCommand, selects the handler, so a derived object
        // is routed by its own type.
        var commandType = TypeInformation.FromType(command!.GetType());
        var commandRequest = IpcRequest.CommandRequest(command);
        foreach (PipePublicName pipeName in _pipeLookup.GetPipeNamesObserved())
        {
            if (!await _serverInfoDataCache.ContainsCommandType(pipeName, commandType, token).ConfigureAwait(false))
            {
                continue;
            }

            PipeClient client = _pool.GetClient(pipeName);
            Result<IpcResponse, PipeOperationErrorInfo> result =
                await client.WriteRequestReadResponse(commandRequest, token).ConfigureAwait(false);

            // ServeCommandTarget answers Nop when it has no handler for the type, so this reply
            // moves on to the next pipe.
            if (result.Is(IpcResponse.Nop))
            {
                continue;
            }

            // Unwrap hands errors to LogOrThrow. A connect failure yields Nop and the next pipe
            // is tried.
            bool connectFailed = false;
            result.Unwrap(err =>
            {
                connectFailed = err.LastException is null;
                return LogOrThrow(err, pipeName, commandType);
            });
            if (connectFailed)
            {
                continue;
            }

            // The first successful reply ends the loop, so later pipes never see the command.
            return;
        }

        throw new PipeInvalidOperationException($"No handler for command: '{commandType.TypeName}'");
    }


    /// <summary>
    /// A null LastException marks a connect failure: it is logged with the trail of connect errors
    /// and reported as Nop. Any other error is logged only when ForeignInfo names the remote side,
    /// then rethrown with that info attached, which ends the whole Command call.
    /// </summary>
    private IpcResponse LogOrThrow(PipeOperationErrorInfo err, PipePublicName pipeName, TypeInformation commandType)
    {
        if (err.LastException is null)
        {
            _logger.LogWarning("pipe '{PipeName}' command '{CommandType}', failed to connect: {ConnectTrail}",
                pipeName.BaseName,
                commandType.TypeName,
                err.ConnectErrors.ToConnectErrorTrailString());
            return IpcResponse.Nop;
        }

        if (err.ForeignInfo != null)
        {
            _logger.LogWarning(
                "Pipe '{PipeName}' command '{CommandType}', operation failed while connected to {ForeignInfo}. {ExceptionType}: {ErrorMessage}",
                pipeName.BaseName,
                commandType.TypeName,
                err.ForeignInfo,
                err.LastException.GetType().GetReadableName(),
                err.LastException.Message);
        }

        throw err.LastException.WithForeignInfo(err.ForeignInfo);
    }
}
