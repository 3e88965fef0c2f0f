/*
 * Detects whether another VPN is active by passing the check and its cancellation token to the
 * service's DetectOtherVpn RPC.
 */
using TordaRen.Core.Interfaces.Connections;
using TordaRen.Rpc.Contracts;

namespace TordaRen.Infrastructure.Services.Connections;

public sealed class RemoteOtherVpnDetector(
    ISafeRpcContractController rpcContractController) :
    IOtherVpnDetector
{
    public Task<bool> VpnDetected(CancellationToken ct = default) =>
        rpcContractController.DetectOtherVpn(ct);
}
