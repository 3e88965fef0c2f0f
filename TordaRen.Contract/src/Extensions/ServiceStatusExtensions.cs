using TordaRen.Contract.Enums;

namespace TordaRen.Contract.Extensions;

public static class ServiceStatusExtensions
{
    extension(ServiceStatus serviceStatus)
    {
        // A running service counts as ready before all its channels are, so callers keep treating
        // it as usable while they come up.
        public bool IsServiceReady => serviceStatus is ServiceStatus.Running or ServiceStatus.AllChannelsReady;
    }
}
