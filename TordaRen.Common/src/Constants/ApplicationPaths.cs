/*
 * Per-user folder paths under local application data: a root data folder with logs and HTTP
 * telemetry subfolders, computed once and not created here.
 */
namespace TordaRen.Common.Constants;

public static class ApplicationPaths
{
    public static readonly string DataDirectoryPath =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TordaRenVPN");
    public static readonly string LogsDirectoryPath = Path.Combine(DataDirectoryPath, "logs");
    public static readonly string HttpTelemetryDirectoryPath = Path.Combine(DataDirectoryPath, "http-telemetry-logs");
}
