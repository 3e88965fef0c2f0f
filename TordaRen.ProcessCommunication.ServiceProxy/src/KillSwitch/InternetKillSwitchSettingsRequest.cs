/*
 * Immutable message with one kill switch on/off flag; only the constructor sets IsEnabled.
 */
namespace TordaRen.ProcessCommunication.ServiceProxy.KillSwitch;

public sealed class InternetKillSwitchSettingsRequest
{
    public InternetKillSwitchSettingsRequest(bool isEnabled)
    {
        IsEnabled = isEnabled;
    }

    public bool IsEnabled { get; }
}
