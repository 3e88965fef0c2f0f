/*
 * Emits one debug event per request, tagged with the request's phase, recording the resource path
 * and either the numeric status or error. Requests missing Phase or Event skip logging entirely.
 */
using TordaRen.Core.Interfaces.Diagnostics;
using TordaRen.Infrastructure.Http.Models.Request;
using TordaRen.Infrastructure.Http.Models.Response;

namespace TordaRen.Infrastructure.Http.PipeLine;

/// <summary>
/// Phase-tagged debug logging for tunnel connection requests.
/// Events are emitted only when <see cref="HttpRequestConfig.Phase"/> and
/// <see cref="HttpRequestConfig.Event"/> are configured on the request.
/// </summary>
internal sealed class VpnRequestLoggingBehavior : BaseHttpHandler
{
    readonly IErrorLogReporter _errorLogReporter;
    readonly IVpnPhaseContext _phaseContext;

    public VpnRequestLoggingBehavior(IErrorLogReporter errorLogReporter, IVpnPhaseContext phaseContext)
    {
        _errorLogReporter = errorLogReporter;
        _phaseContext = phaseContext;
    }

    public override async Task<HttpPipelineResponse> Handle(HttpRequestCommand request, CancellationToken ct)
    {
        var phase = request.Config.Phase;
        var @event = request.Config.Event;
        if (phase is null || @event is null)
            return await Next(request, ct).ConfigureAwait(false);

        // The phase scope stays open for the whole call, so the later handlers run under this
        // phase.
        using var _ = _phaseContext.BeginPhase(phase);
        // This stays error when Next throws, including on cancellation, so failed calls are still
        // logged.
        string status = "error";
        try
        {
            var response = await Next(request, ct).ConfigureAwait(false);
            status = ((int)response.StatusCode).ToString();
            return response;
        }
        finally
        {
            // Running in finally logs the event on success and failure alike, and before the phase
            // scope is disposed.
            _errorLogReporter.Log(@event, new()
            {
                ["url"] = request.Data.ResourcePath,
                ["status"] = status
            });
        }
    }
}
