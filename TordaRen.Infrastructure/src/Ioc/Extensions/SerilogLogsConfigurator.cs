/*
 * Adds a Configure extension that sets the logging builder's level to Information and returns
 * UseLogLevel's result, so calls can be chained.
 */
using TordaRen.Infrastructure.Logging;
using Microsoft.Extensions.Logging;

namespace TordaRen.Infrastructure.Ioc.Extensions;

internal static class SerilogLogsConfigurator
{
  public static LoggingConfigurationBuilder Configure(
    this LoggingConfigurationBuilder configuration
  ) =>
    configuration.UseLogLevel(LogLevel.Information);
}
