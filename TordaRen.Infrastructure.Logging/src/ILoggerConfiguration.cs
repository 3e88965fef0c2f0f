/*
 * Contract for a sink setup that adds itself to a Serilog LoggerConfiguration.
 */
using Serilog;

namespace TordaRen.Infrastructure.Logging;

internal interface ILoggerConfiguration
{
    void Build(LoggerConfiguration configuration);
}
