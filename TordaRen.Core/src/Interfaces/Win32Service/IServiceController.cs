/*
 * Reads the service status and starts the service within a timeout.
 */
using TordaRen.Contract.Enums;

namespace TordaRen.Core.Interfaces.Win32Service;

public interface IServiceController
{
    ServiceStatus GetServiceStatus();
    Task StartService(TimeSpan timeout);
}
