using System.Net.Http;
using System.Net.Http.Json;

namespace TordaRen.Infrastructure.Http.Models.Request.Body;

/// <summary>
/// Serializes with default options, not the ones from HttpJsonOptionsProvider.
/// </summary>
internal sealed class JsonRequestBody(object value) : HttpRequestBody
{
    public override HttpContent ToHttpContent()
    {
        // Built-in call — relies on the default JsonSerializerOptions.
        return JsonContent.Create(value);
    }
}
