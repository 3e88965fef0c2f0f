using System.Reflection;

namespace TordaRen.Common;

/// <summary>
/// The version of the installed application: the version of the program that is running, which the
/// installer lays down together with its libraries.
/// </summary>
public static class AppVersionManager
{
    private static readonly Lazy<Version> InstalledVersion = new(() =>
        (Assembly.GetEntryAssembly() ?? typeof(AppVersionManager).Assembly).GetName().Version ?? new Version(0, 0));

    public static Version GetInstalledAppVersion() => InstalledVersion.Value;
}
