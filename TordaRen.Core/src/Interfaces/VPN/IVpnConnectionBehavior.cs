/*
 * One chain step that receives the context and a next delegate, which it may invoke with a token.
 */
namespace TordaRen.Core.Interfaces.VPN;

public interface IVpnConnectionBehavior
{
    Task<VpnConnectPipelineResult> Execute(VpnConnectionContext context, Func<CancellationToken, Task<VpnConnectPipelineResult>> next, CancellationToken ct);
}
