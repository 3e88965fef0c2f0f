using System.Net;

namespace TordaRen.Service.Infrastructure;

/// <summary>
/// The pre-VPN physical network route: next-hop gateway, interface and local IP. Captured before
/// the tunnel is up so re-applied bypass routes point at the real uplink, not the tunnel.
/// </summary>
public readonly record struct PhysicalRoute(string Gateway, uint IfIndex, IPAddress LocalIp);
