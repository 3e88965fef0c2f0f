using TordaRen.Infrastructure.Http.Models.Request;
using TordaRen.Infrastructure.Http.PipeLine;

namespace TordaRen.Infrastructure.Http;

internal sealed class HttpRequestProcessor(ICommandSender commandSender) : IHttpRequestProcessor
{
    public async Task<T> Execute<T>(HttpRequestCommand<T> command, CancellationToken cancellationToken = default)
    {
        var response = await commandSender.Send(command, cancellationToken).ConfigureAwait(false);
        return (T)response.DeserializedData!;
    }

    public async Task Execute(VoidHttpRequestCommand command, CancellationToken cancellationToken = default)
    {
        await commandSender.Send(command, cancellationToken).ConfigureAwait(false);
    }
}
