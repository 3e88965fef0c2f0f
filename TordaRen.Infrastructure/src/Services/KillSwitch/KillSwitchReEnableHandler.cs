/*
 * Restores the internet kill switch when a message reports the user logged in, but only while the
 * ReenableKillSwitchAfterLogin setting is true. The restore goes through the kill switch settings
 * manager. The setting is cleared only after the restore completes without throwing, so a failed
 * restore leaves it set and the next login tries again.
 */
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using TordaRen.Contract.Messages;
using TordaRen.Core.Interfaces;
using TordaRen.Core.Interfaces.KillSwitch;
using TordaRen.Core.Extensions;
using TordaRen.Common.Extensions;

namespace TordaRen.Infrastructure.Services.KillSwitch;

public sealed class KillSwitchReEnableHandler : IRecipient<UserAuthStateChangedMessage>
{
    private readonly IKillSwitchSettingsManager _killSwitchSettingsManager;
    private readonly IAppSettings _appSettings;
    private readonly ILogger<KillSwitchReEnableHandler> _logger;

    public KillSwitchReEnableHandler(
        IKillSwitchSettingsManager killSwitchSettingsManager,
        IAppSettings appSettings,
        ILogger<KillSwitchReEnableHandler> logger)
    {
        _killSwitchSettingsManager = killSwitchSettingsManager;
        _appSettings = appSettings;
        _logger = logger;
    }

    public void Receive(UserAuthStateChangedMessage message)
    {
        if (message.IsLoggedIn)
        {
            // Logout messages are ignored. Receive is synchronous, so the async restore is handed
            // to SafeIgnore with the logger.
            ReEnable().SafeIgnore(_logger);
        }
    }

    private async Task ReEnable()
    {
        if (_appSettings.ReenableKillSwitchAfterLogin)
        {
            _logger.LogInformation("Reenabling kill switch after user logged in");
            await _killSwitchSettingsManager.RestoreInternetKillSwitch();
            _appSettings.ReenableKillSwitchAfterLogin = false;
            _logger.LogInformation("Kill switch reenabled");
        }
    }
}
