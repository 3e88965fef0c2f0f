/*
 * Runs each registered header setter over the request data, changing it in place, then passes the
 * same command on. With no setters registered, the request is simply forwarded.
 */
using TordaRen.Infrastructure.Http.Models.Request;
using TordaRen.Infrastructure.Http.Models.Response;
using TordaRen.Infrastructure.Http.PipeLine.Headers;

namespace TordaRen.Infrastructure.Http.PipeLine;

/// <summary>
/// Modifies request with available implementations of the <see cref="IRequestHeaderSetter"/>.
/// </summary>
internal sealed class RequestHeaderBehavior : BaseHttpHandler
{
    readonly IEnumerable<IRequestHeaderSetter> _requestHeaderProcessors;

    public RequestHeaderBehavior(IEnumerable<IRequestHeaderSetter> requestHeaderProcessors)
    {
        _requestHeaderProcessors = requestHeaderProcessors;
    }

    public override Task<HttpPipelineResponse> Handle(HttpRequestCommand request, CancellationToken ct)
    {
        foreach (var processor in _requestHeaderProcessors)
            processor.Process(request.Data);

        // The next handler's task is returned directly without await, since nothing runs after it.
        return Next(request, ct);
    }
}
