/*
 * Turns launch-at-logon on or off by adding or removing a named value, holding the running
 * executable's path, under the current user's Run registry key; errors are logged, never thrown.
 */
using TordaRen.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace TordaRen.Infrastructure.Services.Configuration;

public sealed class AutoStartup: IAutoStartup
{
    private ILogger<AutoStartup> _logger;

    private const string RegistryKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    
    public AutoStartup(ILogger<AutoStartup> logger)
    {
        _logger = logger;
    }

    public void SetAutoStartup(bool enable)
    {
        try
        {
            // Opened writable because both branches change the key.
            using var key = Registry.CurrentUser.OpenSubKey(RegistryKey, writable: true);

            if (key == null)
            {
                throw new InvalidOperationException("Unable to open registry key");
            }

            if (enable)
            {
                key.SetValue("TordaRenVPN", Environment.ProcessPath);
            }
            else
            {
                // Disabling when the value is already absent does nothing instead of throwing.
                key.DeleteValue("TordaRenVPN", throwOnMissingValue: false);
            }
        }
        catch (Exception e)
        {
            // This also catches the missing-key exception above.
            _logger.LogError(e, "Error while {Operation} app auto startup", enable ? "enabling" : "disabling");
        }
    }
    
}
