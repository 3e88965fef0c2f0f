using System;
using WixToolset.BootstrapperApplicationApi;

namespace TordaRen.Installer.Bootstrapper.App.Extensions;

public static class EngineExtensions
{
    /// <summary>
    /// Writes to the bundle's log; a failure to log never stops the installer.
    /// </summary>
    public static void TryLog(this IEngine engine, string message, LogLevel level)
    {
        try
        {
            engine.Log(level, message);
        }
        catch (Exception)
        {
            // Logging is best effort.
        }
    }
}
