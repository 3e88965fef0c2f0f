/*
 * Turns the internet kill switch on or off through the kill switch client and remembers whether it
 * was switched off temporarily. SetInternetKillSwitch catches any failure, logs it and returns
 * false instead of throwing. TemporarilyDisableKillSwitch sets the flag and then disables.
 * RestoreInternetKillSwitch re-enables only while that flag is set.
 */
using Microsoft.Extensions.Logging;
using TordaRen.Core.Interfaces.KillSwitch;
using TordaRen.ProcessCommunication.ServiceProxy.KillSwitch;

namespace TordaRen.Infrastructure.Services.KillSwitch;

public class KillSwitchSettingsManager : IKillSwitchSettingsManager
{
    private readonly KillSwitchClient _killSwitchClient;
    private readonly ILogger<KillSwitchSettingsManager> _logger;
    
    /// <summary>
    /// Set only by TemporarilyDisableKillSwitch and cleared only by a successful restore. A direct
    /// SetInternetKillSwitch(false) leaves it false, so a later restore does nothing.
    /// </summary>
    private bool _temporaryDisabled;

    public KillSwitchSettingsManager(KillSwitchClient killSwitchClient,
        ILogger<KillSwitchSettingsManager> logger)
    {
        _killSwitchClient = killSwitchClient;
        _logger = logger;
    }

    public async Task<bool> SetInternetKillSwitch(bool enabled)
    {
        try
        {
            await _killSwitchClient.SetInternetKillSwitch(new InternetKillSwitchSettingsRequest(enabled));
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to toggle internet kill switch");
            return false;
        }
    }

    public async Task<bool> TemporarilyDisableKillSwitch()
    {
        // Set before the call, so it stays true even if disabling fails, and a later restore still
        // attempts to enable.
        _temporaryDisabled = true;
        return await SetInternetKillSwitch(false);
    }

    public async Task RestoreInternetKillSwitch()
    {
        if (!_temporaryDisabled)
        {
            return;
        }

        // Cleared only when enabling succeeds. A failure throws, so the login handler keeps its
        // setting and the next login tries again.
        if (!await SetInternetKillSwitch(true))
        {
            throw new InvalidOperationException("Failed to re-enable the internet kill switch");
        }

        _temporaryDisabled = false;
    }
}
