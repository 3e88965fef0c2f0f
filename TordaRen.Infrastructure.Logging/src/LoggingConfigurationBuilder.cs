/*
 * Collects a global level, extra event properties and sink setups, then registers one Serilog
 * logger on the service collection. The setters only record state; nothing reaches Serilog until
 * Build, and Build's callback reads the fields when Serilog configures the logger.
 */
using TordaRen.Infrastructure.Logging.Extensions;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Events;

namespace TordaRen.Infrastructure.Logging;


public class LoggingConfigurationBuilder
{
    private const string MicrosoftHttpClientSourceContext = "System.Net.Http.HttpClient";
    private readonly Dictionary<string, object> _additionalProperties = new();
    private readonly List<ILoggerConfiguration> _configurations = new();
    /// <summary>
    /// If UseLogLevel is never called this stays Trace, the enum's zero value, which maps to
    /// Verbose.
    /// </summary>
    private LogLevel _logLevel;

    public LoggingConfigurationBuilder UseLogLevel(LogLevel level)
    {
        _logLevel = level;

        return this;
    }

    public LoggingConfigurationBuilder IncludeProperty(string name, object value)
    {
        _additionalProperties[name] = value;

        return this;
    }

    internal LoggingConfigurationBuilder AddConfiguration(ILoggerConfiguration configuration)
    {
        _configurations.Add(configuration);

        return this;
    }

    internal void Build(ILoggingBuilder builder)
    {
        builder.Services.AddSerilog(loggerConfiguration =>
        {
            // HttpClient events below Warning are dropped whatever the global level is, and every
            // event gets a ThreadId property.
            loggerConfiguration.MinimumLevel.Is(_logLevel.ToLogEventLevel())
                .MinimumLevel.Override(MicrosoftHttpClientSourceContext, LogEventLevel.Warning)
                .Enrich.WithThreadId();

            // Each stored property is added to every event, so all sinks see it.
            foreach ((var key, var value) in _additionalProperties) loggerConfiguration.Enrich.WithProperty(key, value);

            // Each queued setup adds its sinks in the order it was registered.
            foreach (var configuration in _configurations) configuration.Build(loggerConfiguration);
        });
    }
}
