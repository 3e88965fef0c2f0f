/*
 * Logs each reported exception, at Critical level for critical severity and at Error for any
 * other, then forwards it to Sentry. Logging happens in every case. The Sentry capture is skipped
 * unless the permission callback returns true and the SDK is enabled.
 */
using TordaRen.Core.Interfaces.Diagnostics;
using Microsoft.Extensions.Logging;
using Sentry;

namespace TordaRen.Core.Diagnostics;

public sealed class SentryCrashReporter : ICrashReporter
{
    private readonly ILogger<SentryCrashReporter> _logger;
    private readonly Func<bool> _isCrashReportingAllowed;

    public SentryCrashReporter(ILogger<SentryCrashReporter> logger, Func<bool> isCrashReportingAllowed)
    {
        _logger = logger;
        _isCrashReportingAllowed = isCrashReportingAllowed;
    }
 
    public void Report(Exception exception, CrashSeverity severity, string contextMessage)
    {
        var level = severity == CrashSeverity.Critical ? LogLevel.Critical : LogLevel.Error;
        if (_logger.IsEnabled(level))
        {
            _logger.Log(level, exception, "{Message}", contextMessage);
        }

        // The callback is read again on each report, so a change in permission applies from the
        // next call.
        if (!_isCrashReportingAllowed())
        {
            return;
        }

        if (!SentrySdk.IsEnabled)
        {
            return;
        }

        SentrySdk.CaptureException(exception);
    }
}
