/*
 * An async, cancellable check that returns whether another VPN was detected.
 */
namespace TordaRen.Core.Interfaces.Connections;

public interface IOtherVpnDetector
{
    Task<bool> VpnDetected(CancellationToken ct = default);
}
