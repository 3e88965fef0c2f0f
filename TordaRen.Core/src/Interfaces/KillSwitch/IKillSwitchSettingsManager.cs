/*
 * Sets, temporarily disables and restores the internet kill switch. Setting it and disabling it
 * both return a boolean result.
 */
namespace TordaRen.Core.Interfaces.KillSwitch;

public interface IKillSwitchSettingsManager
{
    Task<bool> SetInternetKillSwitch(bool enabled);
    Task<bool> TemporarilyDisableKillSwitch();
    Task RestoreInternetKillSwitch();
}
