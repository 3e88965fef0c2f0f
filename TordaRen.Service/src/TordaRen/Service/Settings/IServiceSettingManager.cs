/*
 * Contract for reading and writing the crash-report and kill switch settings.
 */
namespace TordaRen.Service.Settings
{
	public interface IServiceSettingManager
	{
		bool SendCrashReports { get; set; }

		bool KillSwitchEnabled { get; set; }
	}
}
