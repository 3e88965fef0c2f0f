/*
 * Looks up, by service name, whether a service is running and what its status is.
 */
using TordaRen.Contract.Enums;

namespace TordaRen.Core.Interfaces.Resiliency;

public interface IServiceInformationProvider
{
    bool IsServiceRunning(string serviceName);
    ServiceStatus GetServiceStatus(string updaterServiceName);
}
