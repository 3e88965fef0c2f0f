/*
 * Fetches a server's ServerInfoData over a client pipe and keeps it in a private in-memory cache
 * keyed by the pipe's base name. Get answers from the cache when it can. Otherwise it checks that
 * the pipe is available, requests the info through the client stream pool and stores a successful
 * result with an absolute expiry. LogReturnNull logs failed fetches according to their kind of
 * error, and those failures are not cached, so the next Get tries again.
 */
using TordaRen.ProcessCommunication.Common.Extensions;
using TordaRen.Rpc.Contract.Client;
using TordaRen.Rpc.Contract.Client.Extensions;
using TordaRen.Rpc.Contract.Common;
using TordaRen.Rpc.Contract.Constants;
using TordaRen.Rpc.Contract.Extensions;
using TordaRen.Rpc.Contract.Pipes;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace TordaRen.Rpc.Contract.Server;

public class ServerInfoDataCache : IServerInfoDataCache
{
    private readonly IClientStreamPool _pool;
    private readonly ILogger<ServerInfoDataCache> _logger;
    /// <summary>
    /// Private and created here, so only Get adds entries, and each entry is a ServerInfoData.
    /// </summary>
    private readonly MemoryCache _cache;

    public ServerInfoDataCache(
        IClientStreamPool pool,
        ILogger<ServerInfoDataCache> logger)
    {
        _pool = pool;
        _logger = logger;
        _cache = new MemoryCache(new OptionsWrapper<MemoryCacheOptions>(new MemoryCacheOptions()));
    }

    public async Task<ServerInfoData?> Get(PipePublicName pipeName, CancellationToken ct)
    {
        object? got = _cache.Get(pipeName.BaseName);

        if (got is not null)
        {
            return got as ServerInfoData;
        }

        // An unavailable pipe yields null without sending any request, and because nothing is
        // cached the check is repeated on later calls.
        if (!pipeName.IsAvailable())
        {
            return null;
        }

        ServerInfoData? fetched = (await _pool.GetServerInfo(pipeName, ct).ConfigureAwait(false))
            .Unwrap(ex => LogReturnNull(ex, pipeName));

        if (fetched is null)
        {
            return null;
        }

        // The expiry is absolute from now: with a configured expiration of 30 seconds, the entry
        // disappears 30 seconds after this fetch however often it is read.
        _cache.Set(
            pipeName.BaseName,
            fetched,
            DateTimeOffset.UtcNow.Add(PipeStreamConfig.ServerInfoDataAbsoluteExpiration));

        return fetched;
    }

    private ServerInfoData? LogReturnNull(PipeOperationErrorInfo err, PipePublicName pipeName)
    {
        // Cases are tried in order, so a PipeServerException is logged as an error here even if it
        // would also match the PipeOperationException case.
        switch (err.LastException)
        {
            case PipeServerException pse:
                _logger.LogError(
                    pse,
                    "pipe '{PipeName}' failed on the server side fetching info", pipeName.BaseName);
                break;
            case PipeOperationException poe:
                _logger.LogDebug(
                    poe,
                    "pipe '{PipeName}' failed read-write on {ForeignInfo} due to '{ExceptionType}' (cancelled: {OperationCancelled} broken: {PipeBroken})",
                    pipeName.BaseName,
                    err.ForeignInfo,
                    poe.GetType().GetReadableName(),
                    poe.IsCancelled,
                    poe.IsPipeBroken);
                break;
            case not null:
                _logger.LogError(
                    "pipe '{PipeName}' failed on {ForeignInfo}: {ExceptionType}",
                    pipeName.BaseName,
                    err.ForeignInfo,
                    err.LastException.GetType().GetReadableName());
                break;
            // Reached when LastException is null; only the recorded connect errors are then
            // available, and they are logged as a trail.
            default:
                _logger.LogWarning(
                    "pipe '{PipeName}' failed to connect when retrieving 'ServerInfoData': {ConnectTrail}",
                    pipeName.BaseName,
                    err.ConnectErrors.ToConnectErrorTrailString());
                break;
        }

        return null;
    }
}
