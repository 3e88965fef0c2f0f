/*
 * Saves the deserialized result of each successful cacheable request under a key built from its
 * path and query. A later call of the same request that throws HttpRequestException then returns
 * the saved value instead of failing. Requests not flagged Cacheable, or expecting no response
 * type, go straight to the next handler.
 */
using System.Net;
using TordaRen.Infrastructure.Http.Caching;
using TordaRen.Infrastructure.Http.Models.Request;
using TordaRen.Infrastructure.Http.Models.Response;

namespace TordaRen.Infrastructure.Http.PipeLine;

/// <summary>
/// Processor that caches successful responses
/// </summary>
internal sealed class CachingBehavior : BaseHttpHandler
{
    readonly ICachingService _cache;

    public CachingBehavior(ICachingService cache)
    {
        _cache = cache;
    }

    public override async Task<HttpPipelineResponse> Handle(HttpRequestCommand request, CancellationToken ct)
    {
        // Only cache requests marked as cacheable that expect a response type
        if (!request.Config.Cacheable || request.ResponseType is null)
            return await Next(request, ct).ConfigureAwait(false);

        // The key is built before sending, so the same key serves both storing and fallback
        // lookup.
        var cacheKey = BuildCacheKey(request.Data);

        try
        {
            var response = await Next(request, ct).ConfigureAwait(false);

            // Cache successful responses
            if (response is { IsSuccess: true, DeserializedData: { } data })
                _cache.Set(cacheKey, request.ResponseType, data);

            return response;
        }
        catch (HttpRequestException)
        when (_cache.TryGet(cacheKey, request.ResponseType, out var cachedData))
        {
            // Reached only when the filter found a saved value; otherwise the exception propagates
            // unchanged. A synthetic 200 makes IsSuccess true, so earlier handlers treat the saved
            // data as a normal result.
            var fallbackMessage = new HttpResponseMessage(HttpStatusCode.OK);

            return new(fallbackMessage)
            {
                DeserializedData = cachedData
            };
        }
    }

    /// <summary>
    /// Build cache key from path and query parameters
    /// </summary>
    static string BuildCacheKey(HttpRequestData data)
    {
        // Parameters are joined in their stored order without escaping. For example, path /a with
        // x=1 and y=2 gives /a?x=1&y=2, and the same pair in reverse order gives a different key.
        if (data.QueryParameters.Count == 0)
            return data.ResourcePath;

        var queryParams = string.Join('&', data.QueryParameters
            .Select(p => $"{p.Name}={p.Value}"));

        return $"{data.ResourcePath}?{queryParams}";
    }
}
