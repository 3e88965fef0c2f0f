using TordaRen.Infrastructure.Http.Models.Request;

namespace TordaRen.Infrastructure.Http;

/// <summary>
/// Runs request commands through the pipeline and hands back their deserialized replies.
/// </summary>
internal interface IHttpRequestProcessor
{
    Task<T> Execute<T>(HttpRequestCommand<T> command, CancellationToken cancellationToken = default);

    Task Execute(VoidHttpRequestCommand command, CancellationToken cancellationToken = default);
}
