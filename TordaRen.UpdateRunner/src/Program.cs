using System.Diagnostics;
using System.Security.Cryptography;
using TordaRen.Build.Variables;

namespace TordaRen.UpdateRunner;

/// <summary>
/// Started (elevated by the app, or by the service) with the downloaded installer's path and, from the
/// app, its expected SHA-512. Runs the installer quietly as an app update, which is what the installer's
/// silent path accepts, and exits with the installer's exit code.
/// </summary>
public static class Program
{
    private const int ErrorFileNotFound = 2;
    private const int ErrorInvalidData = 13;
    private const int ErrorBadArguments = 160;

    public static int Main(string[] args)
    {
        if (args.Length is < 1 or > 2)
        {
            return ErrorBadArguments;
        }

        var installerPath = args[0];
        if (!File.Exists(installerPath))
        {
            return ErrorFileNotFound;
        }

        if (args.Length == 2)
        {
            using var installer = File.OpenRead(installerPath);
            if (!string.Equals(Convert.ToHexString(SHA512.HashData(installer)), args[1], StringComparison.OrdinalIgnoreCase))
            {
                return ErrorInvalidData;
            }
        }

        var startInfo = new ProcessStartInfo(installerPath) { UseShellExecute = false };
        startInfo.ArgumentList.Add("-quiet");
        startInfo.ArgumentList.Add(BuildConfig.AppUpdateInstallerArgument);
        using var process = Process.Start(startInfo)!;
        process.WaitForExit();
        return process.ExitCode;
    }
}
