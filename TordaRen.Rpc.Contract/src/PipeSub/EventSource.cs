/*
 * Publishes one event to every observed pipe whose cached server info lists the event's type,
 * sending each one the same request through a pooled client. Pipes are contacted one after
 * another, and each reply is awaited before the next pipe. A Nop reply skips the pipe. Any other
 * result counts as accepted and is unwrapped, with errors passed to Log for a warning. After the
 * loop, a warning is logged if no pipe accepted the event.
 */
using TordaRen.Rpc.Contract.Client;
using TordaRen.Rpc.Contract.Common;
using TordaRen.Rpc.Contract.Data;
using TordaRen.Rpc.Contract.Discovery.PipeLookup;
using TordaRen.Rpc.Contract.Extensions;
using TordaRen.Rpc.Contract.Pipes;
using TordaRen.Rpc.Contract.Server;

using Microsoft.Extensions.Logging;

namespace TordaRen.Rpc.Contract.PipeSub;

public sealed class EventSource(
    IPipeLookup pipeLookup,
    IClientStreamPool pool,
    IServerInfoDataCache serverInfoDataCache,
    ILogger<EventSource> logger
)
    : IEventSource
{
    public async Task Publish<TEvent>(TEvent eventData, CancellationToken token)
    {
        // The request is built once, before the loop, and reused for every pipe.
        var request = IpcRequest.EventRequest(eventData!);
        // The key comes from the runtime type, not from TEvent, so publishing a derived instance
        // matches handlers registered for that derived type.
        var eventType = TypeInformation.FromType(eventData!.GetType());
        bool atLeastOneIsEnabled = false;
        var pipeNamesObserved = pipeLookup.GetPipeNamesObserved();
        foreach (var pipeName in pipeNamesObserved)
        {
            var isEventRegistered =
                await serverInfoDataCache.ContainsEventType(pipeName, eventType, token).ConfigureAwait(false);
            if (!isEventRegistered)
            {
                continue;
            }

            var client = pool.GetClient(pipeName);
            var sendRequestResult = await client
                .WriteRequestReadResponse(request, token).ConfigureAwait(false);
            // Nop is what ServeEventTarget.Serve returns when no handler is subscribed for the
            // type, so such pipes do not count as accepted.
            var isAccepted = !sendRequestResult.Is(IpcResponse.Nop);
            if (!isAccepted)
            {
                continue;
            }

            atLeastOneIsEnabled = true;
            logger.LogDebug("'{Event}' written to '{Pipe}'", eventType.TypeName, pipeName.BaseName);
            // The unwrapped value is discarded; Unwrap is used only so that an error result
            // reaches Log.
            _ = sendRequestResult.Unwrap(err => Log(err, pipeName, eventType));
        }

        if (!atLeastOneIsEnabled)
        {
            logger.LogWarning("{Event} was not written to any pipe", eventType.TypeName);
        }
    }

    /// <summary>
    /// Picks the message by which error detail is present: a server-side exception, then any other
    /// exception together with the foreign process info, then the connect-error trail. It returns
    /// Nop so it can serve as Unwrap's fallback value.
    /// </summary>
    private IpcResponse Log(PipeOperationErrorInfo err, PipePublicName pipeName, TypeInformation eventType)
    {
        if (err.LastException is PipeServerException serverException)
        {
            logger.LogWarning(
                serverException, "pipe '{PipeName}' event '{EventType}', failed on the server: {ExceptionType}",
                pipeName.BaseName, eventType.TypeName, serverException.GetType().GetReadableName());
        }
        else if (err.LastException is not null)
        {
            logger.LogWarning(
                "pipe '{PipeName}' event '{EventType}', failed: {ExceptionType}, foreign process: {ForeignInfo}",
                pipeName.BaseName, eventType.TypeName, err.LastException.GetType().GetReadableName(), err.ForeignInfo);
        }
        else
        {
            logger.LogWarning(
                "pipe '{PipeName}' event '{EventType}', failed to connect: {ConnectTrail}",
                pipeName.BaseName, eventType.TypeName, err.ConnectErrors.ToConnectErrorTrailString());
        }

        return IpcResponse.Nop;
    }
}
