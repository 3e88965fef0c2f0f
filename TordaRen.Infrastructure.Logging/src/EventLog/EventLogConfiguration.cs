/*
 * Adds a Windows Event Log sink to a Serilog configuration, with its own minimum level converted
 * once in the constructor and the app name used as the event source.
 */
using TordaRen.Infrastructure.Logging.Extensions;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Events;
using Serilog.Sinks.EventLog;

namespace TordaRen.Infrastructure.Logging.EventLog;

public sealed class EventLogConfiguration : ILoggerConfiguration
{
    private readonly string _appName;

    public EventLogConfiguration(string appName, LogLevel minimumLogLevel)
    {
        _appName = appName;
        _minimumLogLevel = minimumLogLevel.ToLogEventLevel();
    }

    private readonly LogEventLevel _minimumLogLevel;

    public void Build(LoggerConfiguration configuration)
    {
        configuration.WriteTo.Logger(eventLog =>
        {
            // With manageEventSource false the sink does not create the event source, so the
            // source must already exist; only the message and any exception are written.
            eventLog.MinimumLevel.Is(_minimumLogLevel)
                    .WriteTo.EventLog(source: _appName, manageEventSource: false, outputTemplate: "{Message}{NewLine}{Exception}");
        });
    }
}
