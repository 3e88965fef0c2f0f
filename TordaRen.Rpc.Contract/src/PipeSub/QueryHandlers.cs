/*
 * Keeps one query handler per request type in a concurrent dictionary. Each handler is wrapped as
 * a string-to-string function that deserializes the JSON request, awaits the typed handler and
 * serializes its response. TryGet looks up a wrapper by TypeInformation, and GetTypes lists the
 * registered types.
 */
using System.Collections.Concurrent;
using System.Text.Json;

using TordaRen.Rpc.Contract.Data;
using TordaRen.ProcessCommunication.ServiceProxy;

namespace TordaRen.Rpc.Contract.PipeSub;

internal sealed class QueryHandlers
{
    public void Add<TRequest, TResponse>(Func<TRequest, Task<TResponse>> handler)
        where TRequest : IQueryRequest<TResponse>
    {
        var requestType = TypeInformation.FromType(typeof(TRequest));
        // TryAdd fails when the type already has a handler, so registering the same request type
        // twice throws unless Remove is called first.
        if (!_querySet.TryAdd(
                requestType,
                async message =>
                {
                    var request = JsonSerializer.Deserialize<TRequest>(message);
                    // A body of JSON null deserializes to null, and the wrapper then returns null
                    // without calling the handler.
                    return request is null
                        ? null
                        : JsonSerializer.Serialize(await handler.Invoke(request).ConfigureAwait(false));
                }))
        {
            throw new InvalidOperationException($"Query handler for {requestType.TypeName} already exists");
        }
    }

    /// <summary>
    /// Removing a type that has no handler does nothing.
    /// </summary>
    public void Remove<TRequest>() => _querySet.TryRemove(TypeInformation.FromType(typeof(TRequest)), out _);

    public Func<string, Task<string?>>? TryGet(TypeInformation queryType) =>
        _querySet.TryGetValue(queryType, out var handler)
            ? handler
            : null;

    public TypeInformation[] GetTypes()
    {
        // Keys on a ConcurrentDictionary returns a snapshot, so its Count and its enumeration
        // agree even while other threads add or remove handlers.
        var keys = _querySet.Keys;
        var i = 0;
        var result = new TypeInformation[keys.Count];
        foreach (var key in keys)
        {
            result[i] = key;
            i++;
        }

        return result;
    }

    private readonly ConcurrentDictionary<TypeInformation, Func<string, Task<string?>>> _querySet = new();
}
