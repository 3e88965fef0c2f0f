/*
 * Creates a new service collection that holds only the logging setup. The application logger runs
 * at Information level and is tagged with a bounded-context name. It writes to log files under the
 * service logs directory, sends Error-level entries to the Windows event log and reports to Sentry
 * with the DSN taken from the options.
 */
using TordaRen.Core.Diagnostics;
using TordaRen.Infrastructure.Logging;
using TordaRen.Infrastructure.Logging.Extensions;
using TordaRen.Infrastructure.Logging.File;
using TordaRen.Service.Options;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace TordaRen.Service.Configuration;

public static class ServiceLoggingConfigurator
{
    public static IServiceCollection CreateConfiguration(ServiceOptions serviceOptions)
    {
        var services = new ServiceCollection();
        services.AddLogging(builder => builder.AddApplication(config => ConfigureSerilog(config, serviceOptions)));
        return services;
    }

    /// <summary>
    /// There are two file sinks. The "service" file uses the default level, while the "ras" file
    /// has its own Debug level and the extra "TordaRen.Ras" argument.
    /// </summary>
    private static void ConfigureSerilog(LoggingConfigurationBuilder config, ServiceOptions serviceOptions)
        => config
            .UseLogLevel(LogLevel.Information)
            .IncludeBoundedContext("TordaRen VPN Service")
            .ToFiles(
                ServicePaths.LogsDirectoryPath,
                new FileConfiguration("service"),
                new FileConfiguration("ras", LogLevel.Debug, "TordaRen.Ras"))
            .ToEventLog("CytaBex", LogLevel.Error)
            .ToSentry(new SentryLoggerConfiguration(serviceOptions.Sentry.Dsn));
}
