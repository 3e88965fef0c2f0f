using TordaRen.Service.Infrastructure.Network;

namespace TordaRen.Service.Features.SplitTunneling.PerRoute;

/// <summary>
/// Hands full-tunnel route changes to the configurator of the tunnel that is up, if any.
/// </summary>
internal sealed class SplitTunnelFullTunnelRouteController : ISplitTunnelFullTunnelRouteSync
{
    private readonly Lock _lock = new();
    private TunnelNetworkConfigurator? _configurator;

    public void AttachConfigurator(TunnelNetworkConfigurator configurator)
    {
        lock (_lock)
            _configurator = configurator;
    }

    public void DetachConfigurator()
    {
        lock (_lock)
            _configurator = null;
    }

    public void SetFullTunnelRoutes(bool inject)
    {
        lock (_lock)
            _configurator?.SetFullTunnelRoutes(inject);
    }
}
