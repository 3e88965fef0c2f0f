using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace TordaRen.Service.Features.Vpn.Network;

public sealed partial class OtherVpnDetector
{
    /// <summary>
    /// A tunnel interface carries routes only once it holds a routable IPv4 address: one that is not
    /// loopback or link-local (169.254/16, what Windows assigns an adapter nobody configured).
    /// </summary>
    private static bool HasActiveRoutes(NetworkInterface networkInterface) =>
        networkInterface.GetIPProperties().UnicastAddresses.Any(static unicast =>
            unicast.Address.AddressFamily == AddressFamily.InterNetwork
            && !System.Net.IPAddress.IsLoopback(unicast.Address)
            && unicast.Address.GetAddressBytes() is not [169, 254, _, _]);
}
