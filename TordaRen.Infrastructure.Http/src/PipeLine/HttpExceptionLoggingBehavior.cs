/*
 * Reports any exception thrown by the later handlers to the error log as connection_failed, then
 * rethrows it unchanged. It reports only while an ambient phase is active.
 */
using TordaRen.Core.Interfaces.Diagnostics;
using TordaRen.Infrastructure.Http.Models.Request;
using TordaRen.Infrastructure.Http.Models.Response;

namespace TordaRen.Infrastructure.Http.PipeLine;

/// <summary>
/// Processor that reports failed requests to the error log while a connection phase is active,
/// then rethrows the exception.
/// </summary>
internal sealed class HttpExceptionLoggingBehavior : BaseHttpHandler
{
    readonly IErrorLogReporter _errorLogReporter;
    readonly IVpnPhaseContext _phaseContext;

    public HttpExceptionLoggingBehavior(IErrorLogReporter errorLogReporter, IVpnPhaseContext phaseContext)
    {
        _errorLogReporter = errorLogReporter;
        _phaseContext = phaseContext;
    }

    public override async Task<HttpPipelineResponse> Handle(HttpRequestCommand request, CancellationToken ct)
    {
        try
        {
            return await Next(request, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown without being reported as a connection failure.
            throw;
        }
        catch (Exception ex)
        {
            if (_phaseContext.CurrentPhase is not null)
            {
                // The exception's type name, such as HttpRequestException, is used as error_code.
                // The message has no status because no response was produced.
                _errorLogReporter.Report("connection_failed", new()
                {
                    ["message"] = $"{request.Data.Method} {request.Data.ResourcePath}",
                    ["error_code"] = ex.GetType().Name,
                    ["reason"] = ex.Message,
                    ["base_url"] = request.Data.BaseUri.ToString()
                });
            }

            // A bare throw keeps the original stack trace.
            throw;
        }
    }
}
