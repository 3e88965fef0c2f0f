using System.Net;

namespace TordaRen.Service.Features.SplitTunneling.PerRoute;

/// <summary>
/// Adapter facts the route enforcer needs: the physical gateway and interface,
/// the Wintun interface, and optionally the VPN server address.
/// </summary>
public sealed record SplitTunnelNetworkContext(
    string PhysicalGatewayIp,
    uint PhysicalIfIndex,
    uint WintunIfIndex,
    IPAddress? VpnServerIp = null);
