/*
 * Limits all work done by the later handlers to TotalTimeout, using a token linked to the
 * caller's. When that limit expires, it reports a TimeoutException instead of a cancellation.
 */
using TordaRen.Infrastructure.Http.Models.Request;
using TordaRen.Infrastructure.Http.Models.Response;
using Microsoft.Extensions.Logging;

namespace TordaRen.Infrastructure.Http.PipeLine;

/// <summary>
/// Processor that enforces a global time limit on HTTP operations
/// by creating a linked cancellation token
/// </summary>
internal sealed class TimeoutCancellationBehavior : BaseHttpHandler
{
    readonly ILogger<TimeoutCancellationBehavior> _logger;

    public TimeoutCancellationBehavior(ILogger<TimeoutCancellationBehavior> logger)
    {
        _logger = logger;
    }

    public override async Task<HttpPipelineResponse> Handle(HttpRequestCommand request, CancellationToken ct)
    {
        // Linking lets the caller's cancellation flow through alongside the timer; disposing the
        // source when Handle ends stops the timer.
        using var processingTimeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        var globalTimeout = request.Config.TimeoutPolicy.TotalTimeout;
        processingTimeoutCts.CancelAfter(globalTimeout);

        try
        {
            return await Next(request, processingTimeoutCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException ex) when (processingTimeoutCts.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            // Gets the endpoint path from the request
            var endpoint = request.Data.ResourcePath;

            // The filter matches only when this timer fired and the caller did not cancel. If the
            // caller also cancelled, its OperationCanceledException propagates unchanged.
            _logger.LogWarning("Request to {Endpoint} endpoint failed due to global timeout of {Timeout}", endpoint,
                globalTimeout);

            throw new TimeoutException($"Request to '{endpoint}' endpoint failed due to global timeout", ex);
        }
    }
}
