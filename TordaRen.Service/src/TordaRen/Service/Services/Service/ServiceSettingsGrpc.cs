/*
 * Lets pipe clients stop this service or switch its start mode between automatic and manual by
 * registering one handler per request type on the command target. Each handler first checks that
 * the requested name equals the build's own service name, ignoring case, and otherwise returns
 * without acting. Stop failures are logged as warnings rather than thrown.
 */
using TordaRen.Build.Variables;
using TordaRen.Rpc.Contract.PipeSub;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System.ServiceProcess;
using TordaRen.ProcessCommunication.ServiceProxy.Settings;

namespace TordaRen.Service.Services.Service;

public class ServiceSettingsGrpc
{
    private readonly ILogger<ServiceSettingsGrpc> _logger;

    public ServiceSettingsGrpc(ICommandTarget commandTarget, ILogger<ServiceSettingsGrpc> logger)
    {
        commandTarget.Add<StopServiceRequest>(StopService);
        commandTarget.Add<ChangeServiceStartTypeRequest>(ChangeServiceStartType);
        _logger = logger;
    }

    private Task StopService(StopServiceRequest request)
    {
        // Clients may stop and reconfigure this service only, not any other on the machine.
        if (!IsOwnService(request.ServiceName))
            return Task.CompletedTask;

        try
        {
            var service = ServiceController.GetServices()
                .FirstOrDefault(s => s.ServiceName == request.ServiceName);
            // When no installed service has exactly this name the lookup yields null and nothing
            // is stopped.
            service?.Stop();
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Unable to stop service");
        }

        return Task.CompletedTask;
    }

    private Task ChangeServiceStartType(ChangeServiceStartTypeRequest request)
    {
        if (!IsOwnService(request.ServiceName))
            return Task.CompletedTask;

        // If the service's registry key is missing, the key is null and no value is written.
        using var key = Registry.LocalMachine.OpenSubKey(@$"SYSTEM\CurrentControlSet\Services\{request.ServiceName}",
            writable: true);
        // Start is stored as a DWORD: Automatic gives 2 and Manual gives 3.
        key?.SetValue("Start", (int)(request.AutoStart ? ServiceStartMode.Automatic : ServiceStartMode.Manual), RegistryValueKind.DWord);
        return Task.CompletedTask;
    }

    private static bool IsOwnService(string serviceName) =>
        string.Equals(serviceName, BuildConfig.ServiceName, StringComparison.OrdinalIgnoreCase);
}
