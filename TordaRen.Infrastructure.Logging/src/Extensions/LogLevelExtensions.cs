/*
 * Maps each Microsoft.Extensions.Logging level to its Serilog counterpart one to one, with Trace
 * becoming Verbose and Critical becoming Fatal.
 */
using Microsoft.Extensions.Logging;
using Serilog.Events;

namespace TordaRen.Infrastructure.Logging.Extensions;

internal static class LogLevelExtensions
{
    public static LogEventLevel ToLogEventLevel(this LogLevel level)
    {
        // LogLevel.None, or any value outside the enum, throws ArgumentOutOfRangeException, so
        // None cannot be used to silence a logger or sink.
        return level switch 
               {
                   LogLevel.Trace       => LogEventLevel.Verbose,
                   LogLevel.Debug       => LogEventLevel.Debug,
                   LogLevel.Information => LogEventLevel.Information,
                   LogLevel.Warning     => LogEventLevel.Warning,
                   LogLevel.Error       => LogEventLevel.Error,
                   LogLevel.Critical    => LogEventLevel.Fatal,
                   _                    => throw new ArgumentOutOfRangeException(nameof(level), level, null)
               };
    }
}
