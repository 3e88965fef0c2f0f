/*
 * Adds or removes the current executable's path in the user's Run registry key, which Windows
 * reads to start programs at sign-in.
 */
using System;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace TordaRen.Infrastructure.Services.Configuration.Startup;

public sealed class AutoStartup(ILogger<AutoStartup> logger) : IAutoStartup
{
    private const string RegistryKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public void SetAutoStartup(bool enable)
    {
        // Every failure, including a Run key that cannot be opened, is logged rather than thrown
        // to the caller.
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryKey, true);

            if (key is null)
            {
                throw new InvalidOperationException("Unable to open registry key");
            }

            if (enable)
            {
                key.SetValue("TordaRenVPN", Environment.ProcessPath!);
            }
            else
            {
                // No error is raised when the value is already absent.
                key.DeleteValue("TordaRenVPN", throwOnMissingValue: false);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error while {Operation} app auto startup", enable ? "enabling" : "disabling");
        }
    }
}
