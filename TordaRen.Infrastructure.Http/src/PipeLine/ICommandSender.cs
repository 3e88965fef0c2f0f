namespace TordaRen.Infrastructure.Http.PipeLine;

/// <summary>
/// Runs a request command through the registered handler chain.
/// </summary>
internal interface ICommandSender
{
    Task<Models.Response.HttpPipelineResponse> Send(Models.Request.HttpRequestCommand request, CancellationToken ct);
}
