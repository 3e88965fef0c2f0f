using System;
using System.Threading;
using System.Threading.Tasks;
using TordaRen.Core.Interfaces.VPN;
using TordaRen.Rpc.Contract.Enums;
using TordaRen.Rpc.Contracts;

namespace TordaRen.Infrastructure.Services.VPN.Behaviors;

/// <summary>
/// Resumes a suspended connection in place. Only pipelines
/// carrying <see cref="PauseResumeVpnConnectionContext"/> reach this fast path; any other context falls
/// through to the pipeline's remaining behaviors unchanged.
/// </summary>
public sealed class VpnPauseResumeBehavior(
    IRpcContractController rpcContractController) : IVpnConnectionBehavior
{
    public async Task<VpnConnectPipelineResult> Execute(VpnConnectionContext context,
        Func<CancellationToken, Task<VpnConnectPipelineResult>> next, CancellationToken ct)
    {
        // Not a resume request, so the rest of the pipeline runs unchanged.
        if (context is not PauseResumeVpnConnectionContext)
            return await next(ct).ConfigureAwait(false);

        var resumed = await rpcContractController.Resume(ct).ConfigureAwait(false);

        if (resumed)
            return new VpnConnectPipelineResult.SuccessVpnConnectPipelineResult(context);

        // A connection that is already up or coming up counts as resumed.
        var state = await rpcContractController.GetConnectionState(ct).ConfigureAwait(false);
        // A null state counts as not connected and drops through to a full connect.
        if (state?.ConnectionStatus is VpnConnectionStatus.Connected or VpnConnectionStatus.Connecting)
            return new VpnConnectPipelineResult.SuccessVpnConnectPipelineResult(context);

        // Nothing to resume, so fall back to a full connect.
        return await next(ct).ConfigureAwait(false);
    }
}
