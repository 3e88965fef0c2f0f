/*
 * Routes IPC requests whose message type is "query" to handlers registered per request type, and
 * reports the registered types as server information. Add takes typed handlers, but Serve reads
 * them back from QueryHandlers as string-to-string functions, so the request body goes in and the
 * result comes out as text.
 */
using System.Collections.Concurrent;
using TordaRen.Rpc.Contract.Common;
using TordaRen.Rpc.Contract.Data;
using TordaRen.Rpc.Contract.Server;
using TordaRen.ProcessCommunication.ServiceProxy;
using Microsoft.Extensions.Logging;

namespace TordaRen.Rpc.Contract.PipeSub;

public sealed class ServeQueryTarget(ILogger<ServeQueryTarget> logger)
    : IQueryTarget
        , IServeRequest<IpcRequest, IpcResponse>
        , IProvideServerInfo
{
    private readonly QueryHandlers _queries = new();

    public void Add<TRequest, TResponse>(Func<TRequest, Task<TResponse>> handler) where TRequest : IQueryRequest<TResponse>
    {
        // Both types are checked before the handler is stored, so a type that cannot be
        // JSON-serialized fails at registration rather than when a request arrives.
        PubSubTypeValidator.ThrowWhenTypeIsNotJsonSerializable(typeof(TRequest));
        PubSubTypeValidator.ThrowWhenTypeIsNotJsonSerializable(typeof(TResponse));
        logger.LogDebug("Query '{TypeName}' was registered", typeof(TRequest).Name);
        _queries.Add(handler);
    }

    public void Remove<TRequest, TResponse>() where TRequest : IQueryRequest<TResponse>
    {
        logger.LogDebug("Query '{TypeName}' was deregistered", typeof(TRequest).Name);
        _queries.Remove<TRequest>();
    }

    public bool IsFit(IpcRequest request) => request.MessageType == "query";

    public async Task<IpcResponse> Serve(IpcRequest request, CancellationToken token)
    {
        string? typeName = request.GetHeader("type");
        if (typeName == null)
        {
            return IpcResponse.ServerError("Query type name is missing in the request.");
        }

        var typeInformation = TypeInformation.FromString(typeName);

        Func<string, Task<string>>? query = _queries.TryGet(typeInformation);
        if (query == null)
        {
            logger.LogTrace("Query '{TypeName}' handler is missing. Make sure 'Add' is called", typeInformation.TypeName);
            // An unregistered type yields Nop rather than an error response, unlike a missing
            // header or a null result.
            return IpcResponse.Nop;
        }

        logger.LogDebug("Handling Query (serving) '{QueryType}'", typeInformation.TypeName);

        // The body is passed to the handler unchanged, and a null returned string becomes a server
        // error instead of an empty Ok.
        string? responseBody = await query(request.Body).ConfigureAwait(false);
        return responseBody is not null
            ? IpcResponse.Ok(responseBody)
            : IpcResponse.ServerError("Query produced null result.");
    }

    public TypeSetInformation GetInformation() => new("query", _queries.GetTypes());
}
