/*
 * Builds a new service collection whose logging is set up through AddApplication. The setup uses
 * the Information level and a context label, and writes to two files in the logs directory: one
 * for Information and above, one for errors only. Critical entries also go to the event log, and
 * entries go to Sentry using the DSN from the app configuration.
 */
using TordaRen.Common.Constants;
using TordaRen.Infrastructure.Logging;
using TordaRen.Infrastructure.Logging.Extensions;
using TordaRen.Infrastructure.Logging.File;
using TordaRen.Infrastructure.Services.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace TordaRen.Infrastructure.Ioc.Extensions;

public static class LogsConfigurator
{
  public static IServiceCollection CreateConfiguration(AppConfiguration appConfig)
  {
    // The collection is newly created here rather than passed in, and it holds the logging
    // registrations.
    return new ServiceCollection().AddLogging(config => ConfigureLogger(config, appConfig));
  }

  private static void ConfigureLogger(
    ILoggingBuilder builder,
    AppConfiguration appConfig
  )
  {
    builder.AddApplication(config =>
      ConfigureSerilog(config, appConfig)
    );
  }

  private static void ConfigureSerilog(
    Logging.LoggingConfigurationBuilder config,
    AppConfiguration appConfig
  )
  {
    // Configure is the extension in SerilogLogsConfigurator, and it sets the Information level
    // before the sinks are added.
    config
      .Configure()
      .IncludeBoundedContext("TordaRen VPN App")
      .ToFiles(ApplicationPaths.LogsDirectoryPath, [
        new FileConfiguration(fileName: "app", LogLevel.Information),
        new FileConfiguration(fileName: "app-errors", LogLevel.Error),
      ])
      .ToEventLog(appName: "TordaRenVPN", LogLevel.Critical)
      .ToSentry(new SentryLoggerConfiguration(appConfig.Sentry.Dsn));
  }
}
