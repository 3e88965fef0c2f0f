/*
 * Sends log events to one Verbose-level sub-logger per FileConfiguration, all under one root
 * folder; each sub-logger then applies its own file's level and filters.
 */
using Serilog.Core;
using Serilog;
using Serilog.Events;

namespace TordaRen.Infrastructure.Logging.File;

public sealed class FilesConfiguration : ILoggerConfiguration
{
    private readonly FileConfiguration[] _configurations;
    private readonly string _rootPath;

    public FilesConfiguration(string rootPath, FileConfiguration[] configurations)
    {
        _configurations = configurations;
        _rootPath = rootPath;
    }

    public void Build(LoggerConfiguration configuration)
    {
        // A null array throws here at build time; an empty one adds no file output.
        foreach (var fileConfiguration in _configurations)
            configuration.WriteTo.Logger(logger => { fileConfiguration.Build(logger, _rootPath); },
                                         LogEventLevel.Verbose);
    }
}
