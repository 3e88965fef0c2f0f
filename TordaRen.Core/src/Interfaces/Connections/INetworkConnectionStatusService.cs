/*
 * Exposes an internet-access flag and an async, cancellable validation that returns a bool.
 */
namespace TordaRen.Core.Interfaces.Connections;

public interface INetworkConnectionStatusService
{
    bool HasInternetAccess { get; }
    Task<bool> ValidateHasInternetAccess(CancellationToken ct);
}
