/*
 * Returns an in-memory copy of today's log, taking the first file in the logs directory whose name
 * contains the date as yyyyMMdd; the caller owns and disposes the returned stream.
 */
using TordaRen.Core.Interfaces.Logger;
using Microsoft.Extensions.Logging;
using TordaRen.Common.Constants;
using System.IO;

namespace TordaRen.Infrastructure.Services.Logger
{
    public class LogFileService(ILogger<LogFileService> logger) : ILogFileService
    {
        public async Task<Stream?> GetTodayLogsCopy(CancellationToken cancellationToken = default)
        {
            var logFilePath = GetTodayLogFilePaths().FirstOrDefault();

            if (logFilePath == null)
            {
                logger.LogWarning("No logs found for today.");
                return null;
            }

            var copy = new MemoryStream();

            try
            {
                // ReadWrite sharing lets the file be copied while the logger still holds it open
                // for writing.
                await using var sourceStream = new FileStream(logFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                await sourceStream.CopyToAsync(copy, cancellationToken);
            }
            catch
            {
                // On failure the partial copy is disposed before rethrowing, so no stream reaches
                // the caller.
                await copy.DisposeAsync();
                throw;
            }

            copy.Position = 0;
            return copy;
        }

        private static IEnumerable<string> GetTodayLogFilePaths()
        {
            var logsRootDirPath = ApplicationPaths.LogsDirectoryPath;
            var today = DateTime.Today.ToString("yyyyMMdd");

            // A missing logs directory yields no paths, which GetTodayLogsCopy reports as null
            // after logging a warning.
            if (!Directory.Exists(logsRootDirPath)) yield break;

            foreach (var proc in Directory.EnumerateFiles(logsRootDirPath, "*" + today + "*"))
            {
                yield return proc;
            }
        }
    }
}
