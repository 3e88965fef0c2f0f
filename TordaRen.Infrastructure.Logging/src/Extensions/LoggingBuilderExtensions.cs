/*
 * Entry point for host setup: fills a fresh LoggingConfigurationBuilder through the caller's
 * callback, then registers the resulting Serilog setup on the builder's services.
 */
using TordaRen.Infrastructure.Logging;
using Microsoft.Extensions.Logging;

namespace TordaRen.Infrastructure.Logging.Extensions;

public static class LoggingBuilderExtensions
{
    public static ILoggingBuilder AddApplication(this ILoggingBuilder builder,
                                                 Action<LoggingConfigurationBuilder> configure)
    {
        var configurationBuilder = new LoggingConfigurationBuilder();
        configure(configurationBuilder);

        // Runs after configure returns, so every option set in the callback is registered.
        configurationBuilder.Build(builder);

        return builder;
    }
}
