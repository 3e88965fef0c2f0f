/*
 * Stops named services, sets their start type and toggles crash reporting.
 */
namespace TordaRen.Core.Interfaces;

public interface IServiceSettingsManager
{
    Task StopService(string serviceName);
    Task SetStartType(string serviceName, bool autoStart);
    Task SetSendCrashReport(bool isOn);
}
