using TordaRen.Contract.Enums;

namespace TordaRen.Contract.Extensions;

public static class ServiceStatusExtensions
{
    extension(ServiceStatus serviceStatus)
    {
        // Reconnecting counts as ready, so callers keep treating the service as usable during
        // reconnects.
        public bool IsServiceReady => serviceStatus is ServiceStatus.Online or ServiceStatus.Reconnecting;
    }
}
