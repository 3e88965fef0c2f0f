using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using TordaRen.Common.Network;
using TordaRen.Service.Infrastructure;
using Windows.Win32;

namespace TordaRen.Service.Features.Vpn.Network;

/// <summary>
/// Locates the physical gateway used to reach the VPN server.
/// Uses <c>GetBestInterface</c> when a route exists; falls back to enumerating
/// non‑VPN adapters.
/// </summary>
internal static class PhysicalGatewayLocator
{
    /// <summary>
    /// Finds the physical gateway by first getting the best interface to the VPN server.
    /// Falls back to enumerating non‑VPN adapters if no route exists yet.
    /// </summary>
    /// <param name="serverIp">The VPN server IP.</param>
    /// <returns>The discovered physical route.</returns>
    /// <exception cref="InvalidOperationException">No physical gateway found.</exception>
    public static PhysicalRoute Find(IPAddress serverIp)
    {
        // --- Preferred: OS-level route lookup ---
        uint serverIpNativeOrder = serverIp.ConvertIPAddressV4ToNetworkOrderUint();
        uint bestIfIndex;
        // A result of 0 means success; an interface index of 0 is treated as no usable route,
        // which leads to the fallback.
        if (PInvoke.GetBestInterface(serverIpNativeOrder, out bestIfIndex) == 0
            && bestIfIndex != 0)
        {
            // Find the adapter that owns this interface index
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;

                IPInterfaceProperties ipProps = nic.GetIPProperties();
                if (!TryGetIPv4Index(ipProps, out uint ifIndex)) continue;
                if (ifIndex != bestIfIndex) continue;

                // The interface the OS picks must also have a same-subnet IPv4 gateway; otherwise
                // the search goes on and may end in the fallback.
                if (TryGetRoute(ipProps, bestIfIndex, out PhysicalRoute? route))
                    return route.Value;
            }
        }

        // --- Fallback: enumerate adapters and pick the first usable one ---
        foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up) continue;

            NetworkInterfaceType type = nic.NetworkInterfaceType;
            // Loopback, tunnel and our own named adapters are skipped so the route never points
            // into a VPN, including our own tunnel.
            if (type == NetworkInterfaceType.Loopback
                || type == NetworkInterfaceType.Tunnel
                || nic.Name.StartsWith("TordaRen", StringComparison.OrdinalIgnoreCase))
                continue;

            IPInterfaceProperties ipProps = nic.GetIPProperties();
            if (!TryGetIPv4Index(ipProps, out uint ifIndex)) continue;
            // The first adapter in enumeration order that has a usable gateway wins, so with
            // several physical adapters the choice depends on that order.
            if (!TryGetRoute(ipProps, ifIndex, out PhysicalRoute? route)) continue;

            return route.Value;
        }

        // Callers that poll, such as PhysicalRouteTracker, catch this and retry.
        throw new InvalidOperationException(
            "No physical IPv4 gateway found — device may not have an active internet connection");
    }

    /// <summary>
    /// Safely reads the IPv4 interface index, returning false when IPv4 is not available.
    /// </summary>
    private static bool TryGetIPv4Index(IPInterfaceProperties ipProps, out uint ifIndex)
    {
        try
        {
            // GetIPv4Properties throws NetworkInformationException on adapters without IPv4; that
            // case is mapped to false.
            ifIndex = (uint)ipProps.GetIPv4Properties().Index;
            return true;
        }
        catch (NetworkInformationException)
        {
            ifIndex = 0;
            return false;
        }
    }

    /// <summary>
    /// Tries to extract a gateway + local IP pair on the same subnet.
    /// </summary>
    private static bool TryGetRoute(
        IPInterfaceProperties ipProps,
        uint ifIndex,
        [NotNullWhen(true)] out PhysicalRoute? route)
    {
        var validGateways = ipProps.GatewayAddresses
            .Select(static g => g.Address)
            .Where(static a => a.AddressFamily == AddressFamily.InterNetwork)
            .ToList();

        foreach (UnicastIPAddressInformation unicast in ipProps.UnicastAddresses)
        {
            if (unicast.Address.AddressFamily != AddressFamily.InterNetwork) continue;

            // Pairing each local address with a gateway in its own subnet gives a consistent
            // source IP for the host route.
            IPAddress? gateway = validGateways.FirstOrDefault(
                g => IsInSubnet(g, unicast.Address, unicast.PrefixLength));

            if (gateway != null)
            {
                route = new PhysicalRoute(gateway.ToString(), ifIndex, unicast.Address);
                return true;
            }
        }

        route = null;
        return false;
    }

    /// <summary>
    /// Checks whether <paramref name="gateway"/> falls within the subnet defined
    /// by <paramref name="localIp"/> and <paramref name="prefixLength"/>.
    /// </summary>
    private static bool IsInSubnet(IPAddress gateway, IPAddress localIp, int prefixLength)
    {
        // On /31 and /32 there is no room for a separate gateway in the subnet, so any gateway is
        // accepted for them.
        if (prefixLength >= 31)
            return true; // /31 and /32 — treat as permissive; gateway is always reachable

        // Shifting a uint by 32 leaves it unchanged, so prefix 0 is handled apart; e.g. /24 gives
        // 0xFFFFFF00.
        uint mask = prefixLength == 0 ? 0 : uint.MaxValue << (32 - prefixLength);
        return (gateway.ConvertIPAddressV4ToHostOrderUint() & mask)
               == (localIp.ConvertIPAddressV4ToHostOrderUint() & mask);
    }
}
