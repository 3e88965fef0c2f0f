/*
 * Crash reporting shared by the concrete Sentry services. Every report is logged locally first.
 * Only when the consent delegate returns true and the hub is enabled is it also captured by Sentry
 * and recorded through the error log writer.
 */
using TordaRen.Core.Interfaces.Diagnostics;
using Microsoft.Extensions.Logging;
using Sentry;

namespace TordaRen.Core.Diagnostics;

public abstract class SentryServiceBase : ICrashReporter
{
    private readonly IHub _hub;
    private readonly Func<bool> _isCrashReportingAllowed;
    private readonly ILogger _logger;
    private readonly IErrorLogWriter _errorLogWriter;

    protected SentryServiceBase(
        IHub hub,
        Func<bool> isCrashReportingAllowed,
        ILogger logger,
        IErrorLogWriter errorLogWriter)
    {
        _hub = hub;
        _isCrashReportingAllowed = isCrashReportingAllowed;
        _logger = logger;
        _errorLogWriter = errorLogWriter;
    }

    public void Report(
        Exception exception,
        CrashSeverity severity,
        string contextMessage)
    {
        // Critical maps to LogLevel.Critical, and every other severity logs at Error.
        var level = severity == CrashSeverity.Critical ?
            LogLevel.Critical :
            LogLevel.Error;

        if (_logger.IsEnabled(level))
        {
            _logger.Log(level, exception, "{Message}", contextMessage);
        }

        // The consent delegate is called on each report, so a change in consent applies from the
        // next exception on. Local logging above happens either way.
        if (!_isCrashReportingAllowed.Invoke() || !_hub.IsEnabled)
        {
            return;
        }

        _hub.CaptureException(exception);

        // Severity is recorded as its enum name, and the error field holds the exception's full
        // ToString text, including its stack trace.
        _errorLogWriter.Report(
            "unhandled_exception",
            new Dictionary<string, object>()
            {
                ["message"] = contextMessage,
                ["error"] = exception.ToString(),
                ["severity"] = severity.ToString()
            });
    }
}
