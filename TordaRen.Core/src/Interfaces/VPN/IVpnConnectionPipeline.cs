/*
 * Runs the connect pipeline on a context, and Cancel aborts it asynchronously.
 */
namespace TordaRen.Core.Interfaces.VPN;

public interface IVpnConnectionPipeline
{
    Task<VpnConnectPipelineResult> Execute(VpnConnectionContext context);
    Task Cancel();
}
