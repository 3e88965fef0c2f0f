/*
 * Adds a Sentry sink only when a DSN is supplied: Information and above become breadcrumbs, Error
 * and above become Sentry events, and the installed app version is reported as the release.
 */
using TordaRen.Common;
using Microsoft.Extensions.Logging;
using Sentry.Serilog;
using Serilog;
using Serilog.Events;

namespace TordaRen.Infrastructure.Logging;

public sealed class SentryLoggerConfiguration : ILoggerConfiguration
{
    private readonly string _dsn;

    public SentryLoggerConfiguration(string dsn)
    {
        _dsn = dsn;
    }

    public void Build(LoggerConfiguration loggerConfiguration)
    {
        // A null, empty or whitespace DSN adds no sink, so Sentry can be switched off through
        // configuration.
        if (string.IsNullOrWhiteSpace(_dsn))
        {
            return;
        }

        loggerConfiguration.WriteTo.Sentry(o =>
        {
            o.Dsn = _dsn;
            // The sink does not start the Sentry SDK itself.
            o.InitializeSdk = false; 
            o.MinimumBreadcrumbLevel = LogEventLevel.Information;
            o.MinimumEventLevel = LogEventLevel.Error;
            o.Release = AppVersionManager.GetInstalledAppVersion().ToString();
        });
    }
}
