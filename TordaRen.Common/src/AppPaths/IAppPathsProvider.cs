/*
 * An abstraction over the executable paths and the membership test, so callers can use a
 * substitute.
 */
namespace TordaRen.Common.AppPaths;

public interface IAppPathsProvider
{
    string ApplicationExecutablePath { get; }
    string ServiceExecutablePath { get; }
    string LauncherExecutablePath { get; }
    string UpdateStubExecutablePath { get; }
    string UpdateRunnerExecutablePath { get; }
    bool IsAppProcess(string path);
}
