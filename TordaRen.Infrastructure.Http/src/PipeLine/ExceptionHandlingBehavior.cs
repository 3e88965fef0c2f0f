/*
 * Turns a response that carries a parsed Error into an HttpErrorResponseException. When a phase is
 * known, it first reports the failure as connection_failed to the error log. Responses without an
 * Error are returned untouched, so this handler relies on a later handler having filled Error.
 */
using TordaRen.Core.Interfaces.Diagnostics;
using TordaRen.Infrastructure.Http.Exceptions;
using TordaRen.Infrastructure.Http.Models.Request;
using TordaRen.Infrastructure.Http.Models.Response;

namespace TordaRen.Infrastructure.Http.PipeLine;

/// <summary>
/// Processor that handles and transforms HTTP exceptions into application-specific exceptions
/// </summary>
internal sealed class ExceptionHandlingBehavior : BaseHttpHandler
{
    readonly IErrorLogReporter _errorLogReporter;
    readonly IVpnPhaseContext _phaseContext;

    public ExceptionHandlingBehavior(
        IErrorLogReporter errorLogReporter,
        IVpnPhaseContext phaseContext)
    {
        _errorLogReporter = errorLogReporter;
        _phaseContext = phaseContext;
    }

    public override async Task<HttpPipelineResponse> Handle(HttpRequestCommand request, CancellationToken ct)
    {
        var response = await Next(request, ct).ConfigureAwait(false);
        if (response.Error is not { } error)
            return response;

        // The request's own phase wins over the ambient one; with neither, the exception is thrown
        // without a report.
        var phase = request.Config.Phase ?? _phaseContext.CurrentPhase;
        if (phase is not null)
        {
            // The report is written inside this phase scope so it is tagged with the phase, and
            // the scope is disposed before the throw.
            using var _ = _phaseContext.BeginPhase(phase);
            _errorLogReporter.Report("connection_failed", new()
            {
                ["message"] = $"{request.Data.Method} {request.Data.ResourcePath} -> {(int)response.StatusCode}",
                ["error_code"] = error.Code,
                ["reason"] = error.Message,
                ["base_url"] = request.Data.BaseUri.ToString()
            });
        }

        // The status code travels with the error, so callers can tell a 400 from a 404 without the
        // disposed response.
        throw new HttpErrorResponseException(error, response.StatusCode);
    }
}
