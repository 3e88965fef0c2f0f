using TordaRen.Infrastructure.Http.Models.Request;

namespace TordaRen.Infrastructure.Http.PipeLine.Headers;

/// <summary>
/// Adds headers to the request data before it is sent.
/// </summary>
internal interface IRequestHeaderSetter
{
    void Process(HttpRequestData data);
}
