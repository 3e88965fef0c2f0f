/*
 * Base for handlers linked into a chain: each does its work in Handle and forwards through Next to
 * NextHandler, which must be set before Handle runs.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using TordaRen.Infrastructure.Http.Models.Request;
using TordaRen.Infrastructure.Http.Models.Response;

namespace TordaRen.Infrastructure.Http.PipeLine;

internal abstract class BaseHttpHandler : IHttpProcessorHandler
{
    public IHttpProcessorHandler? NextHandler { get; set; }

    public abstract Task<HttpPipelineResponse> Handle(HttpRequestCommand request, CancellationToken ct);

    protected Task<HttpPipelineResponse> Next(HttpRequestCommand request, CancellationToken ct)
    {
        if (NextHandler != null)
        {
            return NextHandler.Handle(request, ct);
        }

        // Thrown synchronously, so a handler that calls Next must never be last in the chain.
        throw new InvalidOperationException("NextHandler is not set. This handler cannot be the last in the chain.");
    }
}
