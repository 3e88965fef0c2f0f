/*
 * Carries one response through the handler pipeline. It holds the raw message, which later
 * handlers may dispose and null, the deserialized data or parsed error, and the status code
 * captured at construction.
 */
using System.Net;

namespace TordaRen.Infrastructure.Http.Models.Response;

internal sealed class HttpPipelineResponse
{
    public HttpPipelineResponse(HttpResponseMessage rawResponse)
    {
        RawResponse = rawResponse;
        StatusCode = rawResponse.StatusCode;
    }

    public HttpResponseMessage? RawResponse { get; set; }

    public object? DeserializedData { get; set; }

    public Errors.ErrorMessage? Error { get; set; }

    public HttpStatusCode StatusCode { get; }

    /// <summary>
    /// Any status from 200 through 299 counts as success, so 204 does too.
    /// </summary>
    public bool IsSuccess
        => StatusCode >= HttpStatusCode.OK && StatusCode <= (HttpStatusCode)299;
}
