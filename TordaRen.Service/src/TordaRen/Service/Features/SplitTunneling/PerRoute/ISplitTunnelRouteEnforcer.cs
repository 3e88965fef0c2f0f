/*
 * Applies a route plan under a given policy and network context, or clears the routes it applied.
 */
namespace TordaRen.Service.Features.SplitTunneling.PerRoute;

internal interface ISplitTunnelRouteEnforcer
{
    void Apply(
        SplitTunnelPolicy policy,
        SplitTunnelNetworkContext context,
        SplitTunnelRoutePlan plan);

    void Clear();
}
