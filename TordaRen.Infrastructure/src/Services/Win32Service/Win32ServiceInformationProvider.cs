/*
 * Reduces a Windows service's controller status to three values: Running, Transition or Stopped. A
 * service that is not installed counts as Stopped.
 */
using System.ServiceProcess;
using TordaRen.Contract.Enums;
using TordaRen.Core.Interfaces.Resiliency;

namespace TordaRen.Infrastructure.Services.Win32Service;

/// <summary>
/// Provides information about the Win32 service.
/// </summary>
public class Win32ServiceInformationProvider : IServiceInformationProvider
{
    /// <inheritdoc/>
    public bool IsServiceRunning(string serviceName)
    {
        return GetServiceStatus(serviceName) == ServiceStatus.Running;
    }

    /// <inheritdoc/>
    public ServiceStatus GetServiceStatus(string serviceName)
    {
        using var controller = new ServiceController(serviceName);
        ServiceControllerStatus status;
        try
        {
            status = controller.Status;
        }
        catch (System.InvalidOperationException)
        {
            // The service is not installed yet, so it is not running.
            return ServiceStatus.Stopped;
        }
        // Only StartPending and ContinuePending map to Transition. StopPending, Paused,
        // PausePending and Stopped all fall through to Stopped, so a stopping service is reported
        // as already stopped.
        return status switch
        {
            ServiceControllerStatus.StartPending or ServiceControllerStatus.ContinuePending => ServiceStatus.Transition,
            ServiceControllerStatus.Running => ServiceStatus.Running,
            _ => ServiceStatus.Stopped,
        };
    }
}
