/*
 * A connection-pipeline step that prepares the VPN service before the next step runs. When
 * switching servers it tears down the current tunnel first. In every case it then waits until the
 * service is ready to connect.
 */
using TordaRen.Core.Interfaces.VPN;
using TordaRen.Rpc.Contracts;

namespace TordaRen.App.Services.Vpn.Behaviors;

internal sealed class VpnServicePreparationBehavior : IVpnConnectionBehavior
{
    private readonly IRpcContractController _vpnServiceCaller;

    public VpnServicePreparationBehavior(IRpcContractController vpnServiceCaller)
    {
        _vpnServiceCaller = vpnServiceCaller;
    }

    public async Task<VpnConnectPipelineResult> Execute(
        VpnConnectionContext context,
        Func<CancellationToken, Task<VpnConnectPipelineResult>> next,
        CancellationToken ct)
    {
        // A fresh connect has no tunnel to remove, so only the Switch context tears one down.
        if (context is VpnConnectionContext.Switch)
        {
            await _vpnServiceCaller.TearDownTunnel(ct).ConfigureAwait(false);
        }
        
        // This wait runs after any teardown, so the next step starts against a ready service.
        await _vpnServiceCaller.WaitUntilReadyForConnect(ct).ConfigureAwait(false);

        return await next(ct);
    }
}
