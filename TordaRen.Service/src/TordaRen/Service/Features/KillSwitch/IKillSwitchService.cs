namespace TordaRen.Service.Features.KillSwitch;

public interface IKillSwitchService
{
    /// <summary>
    /// Re-reads the stored kill switch setting and applies it.
    /// </summary>
    void ApplyInternetKillSwitchSettingsChange();
}
