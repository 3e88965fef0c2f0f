using System.Runtime.InteropServices;

namespace TordaRen.Core.Internal;

/// <summary>
/// Asks Windows Error Reporting to start the program again after a crash or hang, or after an
/// installer's restart manager closed it.
/// </summary>
public static partial class Win32ApplicationRestart
{
    public static void RegisterApplicationForRestart()
    {
        if (OperatingSystem.IsWindows())
            RegisterApplicationRestart(null, 0);
    }

    [LibraryImport("kernel32.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int RegisterApplicationRestart(string? commandLine, int flags);
}
