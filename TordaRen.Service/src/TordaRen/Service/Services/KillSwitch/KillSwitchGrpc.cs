/*
 * Handles the kill switch setting command, which the constructor binds to SetInternetKillSwitch on
 * the command target.
 */
using TordaRen.Rpc.Contract.PipeSub;
using TordaRen.Service.Interfaces.KillSwitch;
using TordaRen.Service.Settings;
using TordaRen.ProcessCommunication.ServiceProxy.KillSwitch;

namespace TordaRen.Service.Services.KillSwitch;

public class KillSwitchGrpc
{
    private readonly IKillSwitchService _killSwitchService;
    private readonly IServiceSettingManager _serviceSettingManager;

    public KillSwitchGrpc(ICommandTarget commandTarget, IKillSwitchService killSwitchService, IServiceSettingManager serviceSettingManager)
    {
        _killSwitchService = killSwitchService;
        _serviceSettingManager = serviceSettingManager;
        commandTarget.Add<InternetKillSwitchSettingsRequest>(SetInternetKillSwitch);
    }

    public Task SetInternetKillSwitch(InternetKillSwitchSettingsRequest settingsRequest)
    {
        // The flag is saved before the reapply, because the kill switch service reads the setting
        // back from the setting manager. Swapping these two steps would apply the previous value.
        _serviceSettingManager.KillSwitchEnabled = settingsRequest.IsEnabled;
        _killSwitchService.ApplyInternetKillSwitchSettingsChange();
        return Task.CompletedTask;
    }
}
