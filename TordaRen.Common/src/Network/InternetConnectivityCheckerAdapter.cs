namespace TordaRen.Common.Network;

/// <summary>
/// <see cref="InternetConnectivityChecker"/> behind its interface, for classes that take it injected.
/// </summary>
public sealed class InternetConnectivityCheckerAdapter : IInternetConnectivityChecker
{
    public Task<bool> CheckHttpReachabilityInParallelAsync(CancellationToken ct) =>
        InternetConnectivityChecker.CheckHttpReachabilityInParallelAsync(ct);

    public Task WaitForNetworkAsync(CancellationToken ct) => InternetConnectivityChecker.WaitForNetworkAsync(ct);

    public Task<bool> WaitForNetworkAsync(TimeSpan timeout, CancellationToken ct) =>
        InternetConnectivityChecker.WaitForNetworkAsync(timeout, ct);
}
