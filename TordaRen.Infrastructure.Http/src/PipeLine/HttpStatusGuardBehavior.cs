using System.Net;
using TordaRen.Infrastructure.Http.Models.Request;
using TordaRen.Infrastructure.Http.Models.Response;

namespace TordaRen.Infrastructure.Http.PipeLine;

/// <summary>
/// Server 5xx responses must retry, timeout, or surface as errors — even when a route is called via
/// <c>string</c> or <c>Void</c> where deserialization is skipped. Non-500 bodies remain allowed.
/// </summary>
internal sealed class HttpStatusGuardBehavior : BaseHttpHandler
{
    public override async Task<HttpPipelineResponse> Handle(HttpRequestCommand request, CancellationToken ct)
    {
        var response = await Next(request, ct).ConfigureAwait(false);
        // 500 and above are turned into HttpRequestException so the retry step sees them; anything
        // lower, including 4xx, flows on as a normal response.
        if (response.StatusCode < HttpStatusCode.InternalServerError)
            return response;

        var statusCode = response.StatusCode;
        // The raw response is released before throwing because no later step receives this
        // response object.
        response.RawResponse?.Dispose();
        response.RawResponse = null;

        throw new HttpRequestException(
            $"Server returned HTTP status {(int)statusCode}",
            inner: null,
            statusCode);
    }
}
