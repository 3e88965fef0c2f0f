/*
 * Switches full-tunnel route injection on or off through a network configurator that is attached
 * and detached by separate calls.
 */
using TordaRen.Service.Infrastructure.Network;

namespace TordaRen.Service.Features.SplitTunneling.PerRoute;

internal interface ISplitTunnelFullTunnelRouteSync
{
    void AttachConfigurator(TunnelNetworkConfigurator configurator);
    void DetachConfigurator();
    void SetFullTunnelRoutes(bool inject);
}
