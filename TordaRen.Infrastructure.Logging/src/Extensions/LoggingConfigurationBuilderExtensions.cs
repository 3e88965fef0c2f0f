/*
 * Fluent helpers that wrap each sink in its ILoggerConfiguration and queue it on the builder, plus
 * a shortcut that stamps a BoundedContext property on every event. Each returns the same builder
 * so calls chain, and sinks are applied in the order they are added.
 */
using TordaRen.Infrastructure.Logging;
using TordaRen.Infrastructure.Logging.EventLog;
using TordaRen.Infrastructure.Logging.File;
using Microsoft.Extensions.Logging;

namespace TordaRen.Infrastructure.Logging.Extensions;

public static class LoggingConfigurationBuilderExtensions
{
    /// <summary>
    /// Properties are keyed by name, so a second call replaces the earlier bounded context.
    /// </summary>
    public static LoggingConfigurationBuilder IncludeBoundedContext(
        this LoggingConfigurationBuilder configurationBuilder, string boundedContextName)
    {
        return configurationBuilder.IncludeProperty("BoundedContext", boundedContextName);
    }

    /// <summary>
    /// Defaults to Error, so only failures reach the Event Log unless a lower level is passed.
    /// </summary>
    public static LoggingConfigurationBuilder ToEventLog(this LoggingConfigurationBuilder configurationBuilder,
                                                         string appName,
                                                         LogLevel minimumLogLevel = LogLevel.Error)
    {
        return configurationBuilder.AddConfiguration(new EventLogConfiguration(appName, minimumLogLevel));
    }

    public static LoggingConfigurationBuilder ToFiles(this LoggingConfigurationBuilder configurationBuilder, string rootPath, FileConfiguration[] configurations)
    {
        return configurationBuilder.AddConfiguration(new FilesConfiguration(rootPath, configurations));
    }

    /// <summary>
    /// The configuration is queued as given; it adds nothing at build time when its DSN is blank.
    /// </summary>
    public static LoggingConfigurationBuilder ToSentry(this LoggingConfigurationBuilder configurationBuilder, SentryLoggerConfiguration configuration)
    {
        return configurationBuilder.AddConfiguration(configuration);
    }
}
