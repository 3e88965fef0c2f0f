namespace TordaRen.Service.Features.SplitTunneling;

internal enum SplitTunnelPhase
{
    /// <summary>
    /// Inactive, then SoftBlocking while the VPN connects, then Redirecting once it is connected.
    /// </summary>
    Inactive,
    SoftBlocking,
    Redirecting
}
