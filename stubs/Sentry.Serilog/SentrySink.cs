// Stand-in for the Sentry.Serilog package (not served here): the members this project calls. The sink
// hands Serilog events on to the Sentry SDK: events at or above MinimumEventLevel are captured, those at
// or above MinimumBreadcrumbLevel become breadcrumbs.
using Sentry.Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Sentry.Serilog
{
    public sealed class SentrySerilogOptions
    {
        public string? Dsn { get; set; }
        public bool InitializeSdk { get; set; } = true;
        public LogEventLevel MinimumBreadcrumbLevel { get; set; } = LogEventLevel.Information;
        public LogEventLevel MinimumEventLevel { get; set; } = LogEventLevel.Error;
        public string? Release { get; set; }
    }

    public sealed class SentrySink : ILogEventSink, IDisposable
    {
        private readonly SentrySerilogOptions _options;
        private readonly IDisposable? _sdk;

        public SentrySink(SentrySerilogOptions options)
        {
            _options = options;
            if (options.InitializeSdk)
                _sdk = SentrySdk.Init(o =>
                {
                    o.Dsn = options.Dsn;
                    o.Release = options.Release;
                });
        }

        public void Emit(LogEvent logEvent)
        {
            var message = logEvent.RenderMessage();
            var category = logEvent.Properties.TryGetValue("SourceContext", out var source) ? source.ToString().Trim('"') : null;

            if (logEvent.Level >= _options.MinimumEventLevel)
            {
                var sentryEvent = new SentryEvent(logEvent.Exception)
                {
                    Message = new SentryMessage { Message = message },
                    Level = ToSentryLevel(logEvent.Level),
                    Logger = category,
                    Release = _options.Release
                };
                SentrySdk.CaptureEvent(sentryEvent);
            }
            else if (logEvent.Level >= _options.MinimumBreadcrumbLevel)
            {
                SentrySdk.AddBreadcrumb(message, category, level: ToBreadcrumbLevel(logEvent.Level));
            }
        }

        public void Dispose() => _sdk?.Dispose();

        private static SentryLevel ToSentryLevel(LogEventLevel level) => level switch
        {
            LogEventLevel.Fatal => SentryLevel.Fatal,
            LogEventLevel.Error => SentryLevel.Error,
            LogEventLevel.Warning => SentryLevel.Warning,
            LogEventLevel.Information => SentryLevel.Info,
            _ => SentryLevel.Debug
        };

        private static BreadcrumbLevel ToBreadcrumbLevel(LogEventLevel level) => level switch
        {
            LogEventLevel.Fatal => BreadcrumbLevel.Fatal,
            LogEventLevel.Error => BreadcrumbLevel.Error,
            LogEventLevel.Warning => BreadcrumbLevel.Warning,
            LogEventLevel.Information => BreadcrumbLevel.Info,
            _ => BreadcrumbLevel.Debug
        };
    }
}

namespace Serilog
{
    public static class SentrySinkExtensions
    {
        public static LoggerConfiguration Sentry(this LoggerSinkConfiguration sinkConfiguration, Action<SentrySerilogOptions> configure)
        {
            var options = new SentrySerilogOptions();
            configure(options);
            return sinkConfiguration.Sink(new SentrySink(options), LevelAlias.Minimum);
        }
    }
}
