/*
 * Starts the global Sentry SDK from a set of options and sends process-wide unhandled exceptions
 * to a crash reporter. SentryInitializationOptions holds the settings, with defaults for anything
 * the caller leaves unset. Initialize copies them into the SDK, sets the release to the installed
 * app version and turns on global mode. It then subscribes to domain-level and unobserved-task
 * exception events and reports each one as critical. The disposable it returns is the handle from
 * SentrySdk.Init.
 */
using TordaRen.Common;
using TordaRen.Core.Interfaces.Diagnostics;
using Sentry;

namespace TordaRen.Core.Diagnostics;

public sealed class SentryInitializationOptions
{
    public required string Dsn { get; init; }
    /// <summary>
    /// Not marked required, and the null-forgiving default keeps the compiler from flagging it, so
    /// callers must assign it themselves.
    /// </summary>
    public string Environment { get; set; } = null!;
    public bool Debug { get; init; } = false;
    public double TracesSampleRate { get; init; } = 0.0;
    public SentryLevel DiagnosticLevel { get; init; } = SentryLevel.Error;
    public bool AutoSessionTracking { get; init; } = true;
    public bool AttachStackTrace { get; init; } = true;
    public int MaxBreadcrumbs { get; init; } = 100;
}

public class SentryIntegration
{
    private readonly ICrashReporter _crashReporter;

    public SentryIntegration(
        ICrashReporter crashReporter)
    {
        _crashReporter = crashReporter;
    }

    public IDisposable Initialize(SentryInitializationOptions options)
    {
        var result = SentrySdk.Init(o =>
        {
            o.Dsn = options.Dsn;
            o.Environment = options.Environment;
            o.Debug = options.Debug;
            o.DiagnosticLevel = options.DiagnosticLevel;
            o.Release =
                AppVersionManager.GetInstalledAppVersion().ToString();
            o.TracesSampleRate = options.TracesSampleRate;
            o.AutoSessionTracking = options.AutoSessionTracking;
            o.AttachStacktrace = options.AttachStackTrace;
            o.MaxBreadcrumbs = options.MaxBreadcrumbs;
            o.IsGlobalModeEnabled = true;
        });

        // Each call adds another pair of handlers, and none is removed here, even when the
        // returned handle is disposed.
        AppDomain.CurrentDomain.UnhandledException +=
            (_, e) =>
            {
                var exception = (Exception)e.ExceptionObject;
                _crashReporter.Report(
                    exception,
                    CrashSeverity.Critical,
                    "Unhandled domain exception");
            };

        TaskScheduler.UnobservedTaskException +=
            (_, e) =>
            {
                _crashReporter.Report(
                    e.Exception,
                    CrashSeverity.Critical,
                    "Unobserved task exception");
                // Marks the exception as observed after it is reported, so the runtime's
                // unobserved-exception policy does not escalate it.
                e.SetObserved();
            };

        return result;
    }
}
