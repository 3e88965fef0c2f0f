// Stand-in for the Serilog.Sinks.EventLog package (not served here): the members this project calls,
// writing each event to the Windows event log through System.Diagnostics.EventLog.
using System.Diagnostics;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Display;

namespace Serilog.Sinks.EventLog;

public sealed class EventLogSink : ILogEventSink
{
    private const string LogName = "Application";
    private readonly string _source;
    private readonly ITextFormatter _formatter;

    public EventLogSink(string source, ITextFormatter formatter, bool manageEventSource)
    {
        _source = source;
        _formatter = formatter;
        if (manageEventSource && !System.Diagnostics.EventLog.SourceExists(source))
            System.Diagnostics.EventLog.CreateEventSource(source, LogName);
    }

    public void Emit(LogEvent logEvent)
    {
        using var text = new StringWriter();
        _formatter.Format(logEvent, text);
        System.Diagnostics.EventLog.WriteEntry(_source, text.ToString(), ToEntryType(logEvent.Level));
    }

    private static EventLogEntryType ToEntryType(LogEventLevel level) => level switch
    {
        LogEventLevel.Error or LogEventLevel.Fatal => EventLogEntryType.Error,
        LogEventLevel.Warning => EventLogEntryType.Warning,
        _ => EventLogEntryType.Information
    };
}

public static class EventLogLoggerConfigurationExtensions
{
    public static LoggerConfiguration EventLog(this LoggerSinkConfiguration sinkConfiguration, string source,
        bool manageEventSource = false, string outputTemplate = "{Message}{NewLine}{Exception}",
        LogEventLevel restrictedToMinimumLevel = LevelAlias.Minimum) =>
        sinkConfiguration.Sink(new EventLogSink(source, new MessageTemplateTextFormatter(outputTemplate), manageEventSource), restrictedToMinimumLevel);
}
