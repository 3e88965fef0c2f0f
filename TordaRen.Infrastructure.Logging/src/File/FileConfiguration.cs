/*
 * Describes one rolling log file: its level, an optional source-context prefix filter, and the
 * shared sanitizing text format. Build is called per file on a sub-logger created by
 * FilesConfiguration, which passes in the root folder. The sub-logger drops MemoryLogger events,
 * filters by level and source prefix, then writes through an asynchronous file sink. Filtering
 * happens on the sub-logger, so the file sink itself accepts every level.
 */
using TordaRen.Infrastructure.Logging.Extensions;
using TordaRen.Infrastructure.Logging.Templates;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Events;
using Serilog.Filters;
using Serilog.Sinks.File;

namespace TordaRen.Infrastructure.Logging.File;

public sealed class FileConfiguration
{
    private readonly string _fileName;
    
    public FileConfiguration(string fileName, LogLevel minimumLevel = LogLevel.Information, string sourceContextFilter = null)
    {
        this.minimumLevel = minimumLevel;
        this.sourceContextFilter = sourceContextFilter;
        // For example, "app" becomes "app-.log"; the daily rolling sink inserts the date between
        // the hyphen and the extension.
        _fileName = $"{fileName}-{FileExtension}";
    }

    public void Build(LoggerConfiguration configuration, string rootPath)
    {
        // Drops events whose source context is MemoryLogger or a name below it, before they reach
        // this file.
        configuration.Filter.ByExcluding(Matching.FromSource("MemoryLogger"));

        configuration.WriteTo.Logger(fileLogger =>
        {
            fileLogger.MinimumLevel.Is(minimumLevel.ToLogEventLevel());

            // SourceContext is stored as a quoted scalar, so the quotes are trimmed before the
            // case-insensitive prefix test; when a filter is set, events without a SourceContext
            // are dropped.
            if (!string.IsNullOrWhiteSpace(sourceContextFilter))
                fileLogger.Filter.ByIncludingOnly(logEvent =>
                    logEvent.Properties.TryGetValue("SourceContext", out var sourceContextProperty)
                    && sourceContextProperty.ToString().Trim('"')
                        .StartsWith(sourceContextFilter, StringComparison.OrdinalIgnoreCase));

            var fileName = Path.Combine(rootPath, _fileName);
            // Buffers up to 10000 events asynchronously; the file rolls daily and also on reaching
            // 10 MB, keeps the newest 7 files, and is opened shared so other processes may write
            // to it too.
            fileLogger.WriteTo.Async(writeTo => writeTo.File(LogMessageTemplate.Instance,
                                                             fileName,
                                                             LogEventLevel.Verbose,
                                                             FileSizeFileLimitInBytes,
                                                             null,
                                                             false,
                                                             shared: true,
                                                             null,
                                                             RollingInterval.Day,
                                                             true,
                                                             NumberOfFilesToRetain),
                                                    10000);
        }, LogEventLevel.Verbose);
    }

    #region Constants

    private const long FileSizeFileLimitInBytes = 10 * 1024 * 1024;
    private const int NumberOfFilesToRetain = 7;
    private const string FileExtension = ".log";

    #endregion

    #region Fields

    private LogLevel minimumLevel;
    private string sourceContextFilter;

    #endregion
}
