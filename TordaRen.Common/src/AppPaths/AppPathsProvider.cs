/*
 * Computes, once at construction, the absolute paths of the program's executables from the folder
 * that holds the running assembly, and tells whether a given path names one of them. Most of the
 * executables sit beside that assembly, while the launcher sits in its parent folder.
 */
using System.Reflection;

namespace TordaRen.Common.AppPaths;

public sealed class AppPathsProvider : IAppPathsProvider
{
    public string ApplicationExecutablePath { get; }
    public string ServiceExecutablePath { get; }
    public string LauncherExecutablePath { get; }
    public string UpdateStubExecutablePath { get; }
    public string UpdateRunnerExecutablePath { get; }

    public AppPathsProvider()
    {
        var dataDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!;
        ApplicationExecutablePath = Path.Combine(dataDir, "TordaRen.App.exe");
        ServiceExecutablePath = Path.Combine(dataDir, "tordarenvpn-service.exe");

        // The launcher is one level up: dataDir C:\A\B gives C:\A\TordaRenVPN.exe.
        var updatesDir = Path.GetDirectoryName(dataDir)!;
        LauncherExecutablePath = Path.Combine(updatesDir, "TordaRenVPN.exe");

        UpdateStubExecutablePath = Path.Combine(dataDir, "TordaRen.UpdateStub.exe");
        UpdateRunnerExecutablePath = Path.Combine(dataDir, "TordaRen.UpdateRunner.exe");
    }

    /// <summary>
    /// The match is exact, ordinal and case-sensitive, so a path that differs only in letter case,
    /// or spells the same folder another way, returns false.
    /// </summary>
    public bool IsAppProcess(string path)
    {
        return path == ApplicationExecutablePath
            || path == ServiceExecutablePath
            || path == LauncherExecutablePath
            || path == UpdateRunnerExecutablePath
            || path == UpdateStubExecutablePath;
    }
}
