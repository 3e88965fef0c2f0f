/*
 * Result of a VPN connect pipeline: failure, denial, or success carrying the connection context to
 * use.
 */
namespace TordaRen.Core.Interfaces.VPN;

public abstract class VpnConnectPipelineResult
{
    /// <summary>
    /// Internal, so only this assembly can add result kinds.
    /// </summary>
    internal VpnConnectPipelineResult()
    {
    }

    public sealed class FailureVpnConnectPipelineResult : VpnConnectPipelineResult;
    
    public sealed class DeniedVpnConnectPipelineResult : VpnConnectPipelineResult;

    public sealed class SuccessVpnConnectPipelineResult(VpnConnectionContext context) : VpnConnectPipelineResult
    {
        public VpnConnectionContext Context { get; } = context;
    }
}
