/*
 * Base state for a tunnel connection. City, domain and server IP are fixed, while the physical
 * route can be replaced. The route's local address is cached both as an IPAddress and as a
 * host-order uint.
 */
using TordaRen.Common.Network;
using TordaRen.Service.Infrastructure;
using System.Diagnostics.CodeAnalysis;
using System.Net;

namespace TordaRen.Service.Features.Vpn.State;

internal abstract class TunnelConnectionState {
    private protected TunnelConnectionState(string cityCode, string serverDomain, IPAddress serverIp, PhysicalRoute physicalRoute) {
        CityCode = cityCode;
        ServerDomain = serverDomain;
        ServerIp = serverIp;
        SetPhysicalRoute(physicalRoute);
    }

    public string CityCode { get; }
    public string ServerDomain { get; }
    public IPAddress ServerIp { get; }
    public uint PhysicalIpV4 { get; private set; }
    public IPAddress? PhysicalLocalIp { get; private set; }
    public PhysicalRoute PhysicalRoute { get; private set; }

    internal bool UpdatePhysicalRouteIfChanged(PhysicalRoute newRoute) {
        // Only the local IP is compared. For example, a new route with the same local IP but a
        // different gateway is not stored, and the method returns false.
        var changed = !newRoute.LocalIp.Equals(PhysicalLocalIp);
        if (changed)
            SetPhysicalRoute(newRoute);
        return changed;
    }

    /// <summary>
    /// Tells the compiler that PhysicalLocalIp is non-null after this runs, which lets the
    /// constructor leave it non-null.
    /// </summary>
    [MemberNotNull(nameof(PhysicalLocalIp))]
    private void SetPhysicalRoute(PhysicalRoute route) {
        PhysicalRoute = route;
        PhysicalLocalIp = route.LocalIp;
        PhysicalIpV4 = NetworkUtils.ConvertIPAddressV4ToHostOrderUint(route.LocalIp);
    }

}
