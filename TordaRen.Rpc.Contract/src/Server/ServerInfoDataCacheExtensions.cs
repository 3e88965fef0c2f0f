/*
 * Three asynchronous checks of whether a server's info lists a given queryable, command or event
 * type. Each gets the info through the cache, which may fetch it over the pipe on a miss. Each
 * answers false when no info is available as well as when the type is absent.
 */
using TordaRen.Rpc.Contract.Data;
using TordaRen.Rpc.Contract.Pipes;
using TordaRen.Rpc.Contract.Pipes.Extensions;

namespace TordaRen.Rpc.Contract.Server;

public static class ServerInfoDataCacheExtensions
{
    public static async Task<bool> ContainsQueryableType(
        this IServerInfoDataCache cache,
        PipePublicName pipeName,
        TypeInformation typeInformation,
        CancellationToken ct)
    {
        ServerInfoData? info = await cache.Get(pipeName, ct).ConfigureAwait(false);
        // Null means the server was unavailable or the fetch failed, so false cannot tell an
        // absent type from an unreachable server.
        return info is not null && info.ContainsQueryableType(typeInformation);
    }

    public static async Task<bool> ContainsCommandType(
        this IServerInfoDataCache cache,
        PipePublicName pipeName,
        TypeInformation typeInformation,
        CancellationToken ct)
    {
        ServerInfoData? info = await cache.Get(pipeName, ct).ConfigureAwait(false);
        return info is not null && info.ContainsCommandType(typeInformation);
    }

    public static async Task<bool> ContainsEventType(
        this IServerInfoDataCache cache,
        PipePublicName pipeName,
        TypeInformation typeInformation,
        CancellationToken ct)
    {
        ServerInfoData? info = await cache.Get(pipeName, ct).ConfigureAwait(false);
        return info is not null && info.ContainsEventType(typeInformation);
    }
}
