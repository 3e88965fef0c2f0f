/*
 * Sends a query to the observed pipes in lookup order, skipping pipes whose cached server info
 * does not list the request's runtime type, and returns the first usable answer. A Nop reply or a
 * connect failure moves on to the next pipe. An error that carries an exception is logged when
 * foreign-process info is present and then rethrown by LogOrThrow, which stops the search. If the
 * loop ends without a value, PipeInvalidOperationException is thrown.
 */
using System.Text.Json;

using TordaRen.Rpc.Contract.Client;
using TordaRen.Rpc.Contract.Common;
using TordaRen.Rpc.Contract.Data;
using TordaRen.Rpc.Contract.Discovery.PipeLookup;
using TordaRen.Rpc.Contract.Extensions;
using TordaRen.Rpc.Contract.Pipes;
using TordaRen.Rpc.Contract.Server;
using TordaRen.ProcessCommunication.ServiceProxy;

using Microsoft.Extensions.Logging;

namespace TordaRen.Rpc.Contract.PipeSub;

public sealed class QuerySource(
    IPipeLookup pipeLookup,
    IClientStreamPool pool,
    IServerInfoDataCache serverInfoDataCache,
    ILogger<QuerySource> logger)
    : IQuerySource
{
    public async Task<TResponse> Query<TResponse>(IQueryRequest<TResponse> request, CancellationToken token)
    {
        var requestType = TypeInformation.FromType(request.GetType());
        var queryRequest = IpcRequest.QueryRequest(request);
        foreach (var pipeName in pipeLookup.GetPipeNamesObserved())
        {
            var canHandleQuery =
                await serverInfoDataCache.ContainsQueryableType(pipeName, requestType, token).ConfigureAwait(false);
            if (!canHandleQuery)
            {
                continue;
            }

            var client = pool.GetClient(pipeName);
            var result = await client
                .WriteRequestReadResponse(queryRequest, token)
                .ConfigureAwait(false);
            // Nop means the server had no handler for this query type, so the next pipe is tried.
            var isSuccessful = !result.Is(IpcResponse.Nop);
            if (!isSuccessful)
            {
                continue;
            }

            // Unwrap yields a value on both paths, so this flag, set inside the error callback, is
            // the only thing that separates LogOrThrow's placeholder default from a real answer.
            var connectFailed = false;
            // The response is converted to a typed result by JSON-deserializing its body. AsResult
            // errors are mapped to PipeOperationErrorInfo carrying that exception, so the
            // transport error and the conversion error reach Unwrap as one type.
            var value = result
                .Select(response => response.AsResult<TResponse>(v => JsonSerializer.Deserialize<TResponse>(v)!)
                    .SelectError(ex => new PipeOperationErrorInfo().SetLastException(ex)))
                .Unwrap(err =>
                {
                    connectFailed = err.LastException is null;
                    return LogOrThrow<TResponse>(err, pipeName, requestType);
                });
            if (connectFailed)
            {
                continue;
            }

            return value;
        }

        // Reached when no pipe registered the type, or every pipe that did replied Nop or failed to connect.
        throw new PipeInvalidOperationException($"No handler for query: '{requestType.TypeName}'");
    }

    private T LogOrThrow<T>(
        PipeOperationErrorInfo err, PipePublicName pipeName, TypeInformation requestType)
    {
        // A connect failure has no exception: it is only logged, and Query moves on to the
        // next pipe, ignoring the default(T) returned here.
        if (err.LastException is null)
        {
            logger.LogWarning(
                "pipe '{PipeName}' query '{QueryType}', failed to connect: {ConnectTrail}",
                pipeName.BaseName, requestType.TypeName, err.ConnectErrors.ToConnectErrorTrailString());
            return default!;
        }

        // The extra warning is written only when the error came from a connected foreign process.
        // Either way, the exception is thrown next.
        if (err.ForeignInfo is not null)
        {
            logger.LogWarning(
                "Pipe '{PipeName}' query '{QueryType}', operation failed while connected to {ForeignInfo}. " +
                "{ExceptionType}: {ErrorMessage}",
                pipeName.BaseName, requestType.TypeName, err.ForeignInfo, err.LastException.GetType().GetReadableName(),
                err.LastException.Message);
        }

        // The exception is rethrown with the same ForeignInfo attached, so it propagates out of
        // Query and no further pipes are tried.
        throw err.LastException.WithForeignInfo(err.ForeignInfo);
    }
}
