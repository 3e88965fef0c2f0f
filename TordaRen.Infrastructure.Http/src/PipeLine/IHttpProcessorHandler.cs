using TordaRen.Infrastructure.Http.Models.Request;
using TordaRen.Infrastructure.Http.Models.Response;

namespace TordaRen.Infrastructure.Http.PipeLine;

/// <summary>
/// One link of the request chain; CommandSender sets NextHandler in registration order.
/// </summary>
internal interface IHttpProcessorHandler
{
    IHttpProcessorHandler? NextHandler { get; set; }

    Task<HttpPipelineResponse> Handle(HttpRequestCommand request, CancellationToken ct);
}
