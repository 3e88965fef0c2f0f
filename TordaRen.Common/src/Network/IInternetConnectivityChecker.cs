/*
 * A contract for testing HTTP reachability and for waiting on network availability, with or
 * without a timeout.
 */
namespace TordaRen.Common.Network;

public interface IInternetConnectivityChecker
{
    Task<bool> CheckHttpReachabilityInParallelAsync(CancellationToken ct);
    Task WaitForNetworkAsync(CancellationToken ct);
    Task<bool> WaitForNetworkAsync(TimeSpan timeout, CancellationToken ct);
}
