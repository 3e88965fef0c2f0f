using System.Diagnostics;
using TordaRen.Build.Variables;

namespace TordaRen.Launcher;

/// <summary>
/// TordaRenVPN.exe, one folder above the app's, which the installer's Launch and the update stub
/// start: starts the app from the folder beneath it that holds one (the one written last, if
/// several), passes on its arguments, and exits.
/// </summary>
public static class Program
{
    private const int ErrorFileNotFound = 2;

    public static int Main(string[] args)
    {
        var app = new DirectoryInfo(AppContext.BaseDirectory).EnumerateDirectories()
            .Select(folder => new FileInfo(Path.Combine(folder.FullName, BuildConfig.AppExeFileName)))
            .Where(file => file.Exists)
            .MaxBy(file => file.LastWriteTimeUtc);
        if (app is null)
        {
            return ErrorFileNotFound;
        }

        Process.Start(new ProcessStartInfo(app.FullName, args) { UseShellExecute = false })!.Dispose();
        return 0;
    }
}
