using TordaRen.Common;

namespace TordaRen.Infrastructure.Http;

/// <summary>
/// Product token of the User-Agent header.
/// </summary>
internal static class VersionInfo
{
    public const string ProductName = "TordaRenVPN";

    public static string Version => AppVersionManager.GetInstalledAppVersion().ToString();
}
