/*
 * Exposes the service's last known status, a readiness flag, and an async refresh of that status.
 */
using TordaRen.Contract.Enums;

namespace TordaRen.Infrastructure.Grpc
{
    public interface IServiceHealthChecker
    {
        ServiceStatus LastServiceStatus { get; }
        bool IsServiceReady { get; }
        Task UpdateServiceStatusAsync();
    }
}
