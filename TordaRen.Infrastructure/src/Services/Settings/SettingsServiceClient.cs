/*
 * Wraps each settings operation in a request object and sends it as a command through the command
 * source. Every call passes CancellationToken.None, so a command cannot be cancelled from here,
 * and the returned task is handed back without being awaited.
 */
using TordaRen.Rpc.Contract.PipeSub;
using TordaRen.ProcessCommunication.ServiceProxy.Settings;

namespace TordaRen.Infrastructure.Services.Settings;

public class SettingsServiceClient
{
    private readonly ICommandSource _commandSource;

    public SettingsServiceClient(ICommandSource commandSource)
    {
        _commandSource = commandSource;
    }

    public Task StopService(string serviceName)
    {
        return _commandSource.Command(new StopServiceRequest(serviceName), CancellationToken.None);
    }

    public Task SetStartType(string serviceName, bool autoStart)
    {
        return _commandSource.Command(new ChangeServiceStartTypeRequest(serviceName, autoStart), CancellationToken.None);
    }

    public Task SetSendCrashReport(bool isOn)
    {
        return _commandSource.Command(new ChangeCrashReportRequest(isOn), CancellationToken.None);
    }
}
