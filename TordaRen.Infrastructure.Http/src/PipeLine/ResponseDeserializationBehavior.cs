using System.Net;
using System.Net.Http.Json;
using TordaRen.Infrastructure.Http.Errors;
using TordaRen.Infrastructure.Http.Json;
using TordaRen.Infrastructure.Http.Models.Request;
using TordaRen.Infrastructure.Http.Models.Response;
using Microsoft.Extensions.Logging;

namespace TordaRen.Infrastructure.Http.PipeLine;

/// <summary>
/// Processor that deserializes HTTP response content into structured data based on the configured response type
/// </summary>
internal sealed class ResponseDeserializationBehavior : BaseHttpHandler
{
    readonly ILogger<ResponseDeserializationBehavior> _logger;
    readonly IHttpJsonOptionsProvider _jsonOptions;

    public ResponseDeserializationBehavior(
        ILogger<ResponseDeserializationBehavior> logger,
        IHttpJsonOptionsProvider jsonOptions)
    {
        _logger = logger;
        _jsonOptions = jsonOptions;
    }

    public override async Task<HttpPipelineResponse> Handle(HttpRequestCommand request, CancellationToken ct)
    {
        var response = await Next(request, ct).ConfigureAwait(false);

        try
        {
            if (response.IsSuccess)
            {
                // Only deserialize if we have a valid response type with request
                if (request.ResponseType is { } responseType && HasBody(response.RawResponse!))
                    response.DeserializedData = await DeserializeByType(response.RawResponse!.Content, responseType, ct).ConfigureAwait(false);
            }
            else if (HasBody(response.RawResponse!))
            {
                // Deserialize error response if possible
                response.Error = await response.RawResponse!.Content.ReadFromJsonAsync<ErrorMessage>(_jsonOptions.Options, ct).ConfigureAwait(false);
            }

            return response;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Deserialization for request to {Endpoint} endpoint failed", request.Data.ResourcePath);

            throw;
        }
        finally
        {
            // RawResponse is always disposed and cleared here, so steps closer to the caller must
            // use DeserializedData or Error, never the raw message.
            response.RawResponse!.Dispose();
            response.RawResponse = null;
        }
    }

    static bool HasBody(HttpResponseMessage response)
        => response.StatusCode != HttpStatusCode.NoContent
        && response.Content.Headers.ContentLength is not 0;

    /// <summary>
    /// Deserializes the response content from JSON based on the provided type.
    /// </summary>
    /// <param name="content">The <see cref="HttpContent"/> content to be deserialized</param>
    /// <param name="type">Type to be deserialized</param>
    /// <param name="ct">Cancellation token for the asynchronous operation</param>
    /// <returns>A task containing the deserialized object, or null if deserialization fails</returns>
    async Task<object?> DeserializeByType(HttpContent content, Type type, CancellationToken ct)
    {
        // Server replies are wrapped as { data, message }; only Data is returned. Example:
        // TResponse = Foo reads Response<Foo> and yields its Foo.
        var responseType = typeof(Models.Response.Response<>).MakeGenericType(type);
        var response = await content.ReadFromJsonAsync(responseType, _jsonOptions.Options, ct).ConfigureAwait(false);
        return responseType.GetProperty(nameof(Models.Response.Response<>.Data))?.GetValue(response);
    }
}
