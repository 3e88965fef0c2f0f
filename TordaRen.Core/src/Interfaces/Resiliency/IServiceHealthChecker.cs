/*
 * Reports the last service status and readiness, with an async method to update the status.
 */
using TordaRen.Contract.Enums;

namespace TordaRen.Core.Interfaces.Resiliency;

public interface IServiceHealthChecker
{
    ServiceStatus LastServiceStatus { get; }
    bool IsServiceReady { get; }
    
    Task UpdateServiceStatusAsync();
}
