/*
 * Installs IPv4 routes in the Windows forwarding table through IP Helper calls and remembers each
 * route it reports as present, so that Clear can delete them later. Add builds a route row with
 * infinite lifetimes, metric 5 and the net-management protocol. Depending on the critical flag, a
 * failure either throws or is only logged. Clear deletes the remembered rows newest first and then
 * empties the list.
 */
using TordaRen.Common.Network;
using Microsoft.Extensions.Logging;
using System.Net;
using System.Net.Sockets;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.NetworkManagement.IpHelper;
using Windows.Win32.NetworkManagement.Ndis;
using Windows.Win32.Networking.WinSock;

namespace TordaRen.Service.Features.Vpn;

internal sealed class IpForwardingRouteTable {
    private const ADDRESS_FAMILY AF_INET = ADDRESS_FAMILY.AF_INET;
    private const NL_ROUTE_PROTOCOL MIB_IPPROTO_NETMGMT = NL_ROUTE_PROTOCOL.RouteProtocolNetMgmt;
    private const uint INFINITE_LIFETIME = 0xFFFFFFFF;
    private const uint NoError = 0;
    private const WIN32_ERROR ERROR_FILE_NOT_FOUND = WIN32_ERROR.ERROR_FILE_NOT_FOUND;
    private const WIN32_ERROR ERROR_OBJECT_ALREADY_EXISTS = WIN32_ERROR.ERROR_OBJECT_ALREADY_EXISTS;
    private const WIN32_ERROR ERROR_INVALID_PARAMETER = WIN32_ERROR.ERROR_INVALID_PARAMETER;
    private const uint RouteMetric = 5;

    /// <summary>
    /// Holds every row that Add counted as present, including rows whose creation returned
    /// ERROR_OBJECT_ALREADY_EXISTS, so Clear also deletes a matching route that existed before this
    /// table added it.
    /// </summary>
    private readonly List<MIB_IPFORWARD_ROW2> _routes;
    private readonly ILogger _logger;

    public IpForwardingRouteTable(ILogger logger) {
        _logger = logger;
        _routes = new();
    }

    /// <summary>
    /// When critical is true, a failed LUID lookup or route creation throws
    /// InvalidOperationException; otherwise it logs a warning and returns. Malformed address
    /// strings fail in IPAddress.Parse before any route call is made.
    /// </summary>
    public void Add(string destIp, byte prefixLen, string nextHopIp, uint ifIndex, bool critical = false) {
        var convertResult = PInvoke.ConvertInterfaceIndexToLuid(ifIndex, out var luid);
        if (convertResult != WIN32_ERROR.NO_ERROR) {
            var err = $"ConvertInterfaceIndexToLuid(ifIndex={ifIndex}) failed: {convertResult}";
            if (critical)
                throw new InvalidOperationException(err);
            _logger.LogWarning(err);
            return;
        }

        var row = new MIB_IPFORWARD_ROW2 {
            InterfaceLuid = luid,
            InterfaceIndex = ifIndex,
            ValidLifetime = INFINITE_LIFETIME,
            PreferredLifetime = INFINITE_LIFETIME,
            Metric = RouteMetric,
            Protocol = NL_ROUTE_PROTOCOL.RouteProtocolNetMgmt
        };

        row.DestinationPrefix.Prefix.si_family = AF_INET;
        // S_addr takes the address in network byte order, hence the network-order conversion in
        // IpToUint.
        row.DestinationPrefix.Prefix.Ipv4.sin_addr.S_un.S_addr = IpToUint(destIp);
        row.DestinationPrefix.PrefixLength = prefixLen;

        row.NextHop.si_family = AF_INET;
        row.NextHop.Ipv4.sin_addr.S_un.S_addr = IpToUint(nextHopIp);

        var result = PInvoke.CreateIpForwardEntry2(in row);
        // A 87 result makes it delete the row with the same key and try exactly once more; only
        // the second result decides success or failure.
        if (result == ERROR_INVALID_PARAMETER) {
            _logger.LogDebug("CreateIpForwardEntry2 {Dest}/{Len} returned 87 — deleting stale route and retrying",
                destIp, prefixLen);
            PInvoke.DeleteIpForwardEntry2(in row);
            result = PInvoke.CreateIpForwardEntry2(in row);
        }

        switch (result) {
            case WIN32_ERROR.NO_ERROR:
            // An existing identical route counts as success and is recorded, so a later Clear
            // removes it.
            case ERROR_OBJECT_ALREADY_EXISTS:
                _routes.Add(row);
                _logger.LogDebug("Route {Dest}/{Len} → {Gw} via ifIndex={Idx} added",
                    destIp, prefixLen, nextHopIp, ifIndex);
                return;
        }

        var err2 = $"CreateIpForwardEntry2 {destIp}/{prefixLen} → {nextHopIp} (ifIndex={ifIndex}) failed: {result}";
        if (critical)
            throw new InvalidOperationException(err2);
        _logger.LogWarning(err2);
    }

    /// <summary>
    /// IPv6 targets are skipped with a debug log. This overload is always non-critical, and the int
    /// prefix is narrowed to a byte.
    /// </summary>
    public void Add(IPAddress dest, int prefixLength, string nextHopIp, uint ifIndex) {
        if (dest.AddressFamily != AddressFamily.InterNetwork) {
            _logger.LogDebug("Skipping non-IPv4 route target {Dest}", dest);
            return;
        }

        Add(dest.ToString(), (byte)prefixLength, nextHopIp, ifIndex, critical: false);
    }

    public void Clear() {
        // Deletion failures other than not-found are only logged. The list is emptied afterwards
        // in every case, so a row that failed to delete is no longer tracked.
        for (var i = _routes.Count - 1; i >= 0; i--) {
            var row = _routes[i];
            var result = PInvoke.DeleteIpForwardEntry2(in row);
            switch (result) {
                case WIN32_ERROR.NO_ERROR:
                case ERROR_FILE_NOT_FOUND: continue;
            }
            _logger.LogDebug("DeleteIpForwardEntry2 result={Error}", result);
        }
        _routes.Clear();
    }

    private static uint IpToUint(string ip) => NetworkUtils.ConvertIPAddressV4ToNetworkOrderUint(IPAddress.Parse(ip));
}
