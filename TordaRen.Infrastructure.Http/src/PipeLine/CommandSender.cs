using Microsoft.Extensions.DependencyInjection;

namespace TordaRen.Infrastructure.Http.PipeLine;

/// <summary>
/// Represents a class responsible for composing and sending request and response pipeline.
/// </summary>
/// <param name="provider"> Service collection provider. </param>
internal sealed class CommandSender(IServiceProvider provider) : ICommandSender
{
    /// <summary>
    /// Send a request to server and process the response
    /// </summary>
    /// <param name="request">The request command to send</param>
    /// <param name="ct">Cancellation token for the operation</param>
    /// <returns>A configured HTTP pipeline response instance with the server response</returns>
    public async Task<Models.Response.HttpPipelineResponse> Send(Models.Request.HttpRequestCommand request, CancellationToken ct)
    {
        // Handlers are resolved per call from a fresh scope, so each Send gets its own chain
        // instances and NextHandler links never leak between concurrent calls.
        await using var scope = provider.CreateAsyncScope();

        var handlers = scope.ServiceProvider.GetServices<IHttpProcessorHandler>().ToArray();
        if (handlers.Length == 0)
            throw new InvalidOperationException("No HTTP processor handlers are registered.");

        // Registration order is chain order: handler i forwards to handler i+1, and the last one
        // keeps whatever NextHandler it had, so it must be the one that actually sends.
        for (int i = 0; i < handlers.Length - 1; i++)
        {
            handlers[i].NextHandler = handlers[i + 1];
        }

        return await handlers[0].Handle(request, ct).ConfigureAwait(false);
    }
}
