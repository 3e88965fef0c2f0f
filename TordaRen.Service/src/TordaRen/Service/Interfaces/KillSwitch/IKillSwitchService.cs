/*
 * Contract for applying a changed internet kill switch setting.
 */
namespace TordaRen.Service.Interfaces.KillSwitch
{
	public interface IKillSwitchService
	{
		void ApplyInternetKillSwitchSettingsChange();
	}
}
