/*
 * Registers a crash-report change handler with the command target on construction; the handler
 * copies the request's on/off flag into the service settings.
 */
using System.Threading.Tasks;
using TordaRen.Rpc.Contract.PipeSub;
using TordaRen.ProcessCommunication.ServiceProxy.Settings;
using TordaRen.Service.Settings;

namespace TordaRen.Service.Services;

public class CrashReportSettingsServiceGrps
{
    private readonly IServiceSettingManager _serviceSettingsManager;

    public CrashReportSettingsServiceGrps(ICommandTarget commandTarget, IServiceSettingManager serviceSettingsManager)
    {
        _serviceSettingsManager = serviceSettingsManager;
        // Requests of this type can reach the handler only once this constructor has run.
        commandTarget.Add<ChangeCrashReportRequest>(SetSendCrashReportSetting);
    }

    public Task SetSendCrashReportSetting(ChangeCrashReportRequest request)
    {
        _serviceSettingsManager.SendCrashReports = request.IsOn;
        return Task.CompletedTask;
    }
}
