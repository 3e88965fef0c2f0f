/*
 * Starts a Windows service, waits asynchronously for a target status within a timeout, and reads
 * its current status.
 */
using System.ServiceProcess;
using TordaRen.Contract.Enums;

namespace TordaRen.Core.Interfaces;

public interface IServiceController
{
    void StartService();

    Task<bool> WaitForServiceStatus(ServiceControllerStatus status, TimeSpan timeout);
    
    ServiceStatus GetServiceStatus();
}
