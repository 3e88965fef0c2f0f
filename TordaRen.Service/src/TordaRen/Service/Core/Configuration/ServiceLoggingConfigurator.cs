/*
 * Creates a new service collection whose only registrations are logging ones. Output goes to
 * service log files under the service's logs directory, errors go to the Windows event log, and
 * events go to Sentry using the DSN from the options. The caller gets back a collection to extend.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TordaRen.Infrastructure.Logging;
using TordaRen.Infrastructure.Logging.Extensions;
using TordaRen.Infrastructure.Logging.File;

namespace TordaRen.Service.Core.Configuration;

public static class ServiceLoggingConfigurator
{
    public static IServiceCollection CreateConfiguration(ServiceOptions serviceOptions)
    {
        var services = new ServiceCollection();
        // The configuration lambda captures serviceOptions, so the Sentry DSN comes from the same
        // options object passed in here.
        services.AddLogging(builder => builder.AddApplication(config =>
        {
            ConfigureSerilog(config, serviceOptions);
        }));

        return services;
    }

    private static void ConfigureSerilog(LoggingConfigurationBuilder config, ServiceOptions serviceOptions)
    {
        // Files and Sentry get Information and above. The Windows event log gets only errors,
        // under the "CytaBex" source.
        config
            .UseLogLevel(LogLevel.Information)
            .IncludeBoundedContext("TordaRen VPN Service")
            .ToFiles(ServicePaths.LogsDirectoryPath,
                [new FileConfiguration("service")])
            .ToEventLog("CytaBex", LogLevel.Error)
            .ToSentry(new SentryLoggerConfiguration(serviceOptions.Sentry.Dsn));
    }
}
