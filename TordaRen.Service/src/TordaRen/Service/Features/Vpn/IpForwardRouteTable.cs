using System;
using System.Collections.Generic;
using System.Net;
using Microsoft.Extensions.Logging;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.NetworkManagement.IpHelper;
using Windows.Win32.NetworkManagement.Ndis;
using Windows.Win32.Networking.WinSock;

namespace TordaRen.Service.Features.Vpn;

/// <summary>
/// Tracks the routes it creates so that Clear can delete exactly those. It is used here for the
/// full-tunnel /1 pair.
/// </summary>
internal sealed class IpForwardRouteTable
{
    private readonly ILogger _logger;

    // IPv4 address family — CsWin32 exposes this as ADDRESS_FAMILY.AF_INET.
    private const ADDRESS_FAMILY AF_INET = ADDRESS_FAMILY.AF_INET;
    // Route lifetime: infinite (0xFFFFFFFF).
    private const uint INFINITE_LIFETIME = uint.MaxValue;
    private const uint NoError = 0u;
    // Route table retry logic: delete-then-create on ERROR_INVALID_PARAMETER (87).
    private const WIN32_ERROR ERROR_FILE_NOT_FOUND = WIN32_ERROR.ERROR_FILE_NOT_FOUND;
    private const WIN32_ERROR ERROR_OBJECT_ALREADY_EXISTS = WIN32_ERROR.ERROR_OBJECT_ALREADY_EXISTS;
    private const WIN32_ERROR ERROR_INVALID_PARAMETER = WIN32_ERROR.ERROR_INVALID_PARAMETER;
    // Single metric constant for all routes.
    private const uint RouteMetric = 5u;
    // NL_ROUTE_PROTOCOL.RouteProtocolNetMgmt = 3
    private const NL_ROUTE_PROTOCOL MIB_IPPROTO_NETMGMT = NL_ROUTE_PROTOCOL.RouteProtocolNetMgmt;

    private readonly List<MIB_IPFORWARD_ROW2> _routes;

    public IpForwardRouteTable(ILogger logger)
    {
        _logger = logger;
        _routes = [];
    }

    /// <summary>
    /// Creates a route and adds it to the tracked list. On creation failure for a critical route, throws.
    /// </summary>
    public void Add(string destIp, byte prefixLen, string nextHopIp, uint ifIndex, bool critical = false)
    {
        // Win32 API call 1/4 — resolve adapter index to LUID for MIB_IPFORWARD_ROW2.InterfaceLuid.
        // ConvertInterfaceIndexToLuid(ifIndex) returns the LUID of the interface at that index.
        WIN32_ERROR luidRes = PInvoke.ConvertInterfaceIndexToLuid(ifIndex, out NET_LUID_LH nextHopLuid);
        if ((uint)luidRes != NoError)
        {
            string msg = $"ConvertInterfaceIndexToLuid(ifIndex={ifIndex}) failed: {luidRes}";
            if (critical)
            {
                // Critical routes gate tunnel connectivity — failure here means VPN is non-functional.
                throw new InvalidOperationException(msg);
            }
            // Non-critical route is best-effort: log a warning and skip.
            _logger.LogWarning(msg);
            return;
        }

        MIB_IPFORWARD_ROW2 row = new()
        {
            InterfaceLuid = nextHopLuid,
            InterfaceIndex = ifIndex,
            ValidLifetime = INFINITE_LIFETIME,     // infinite: route lives until explicitly deleted
            PreferredLifetime = INFINITE_LIFETIME, // infinite: no preferred-lifetime expiry
            Metric = RouteMetric,
            Protocol = MIB_IPPROTO_NETMGMT // NL_ROUTE_PROTOCOL.RouteProtocolNetMgmt
        };

        row.DestinationPrefix.Prefix.si_family = AF_INET;
        row.DestinationPrefix.Prefix.Ipv4.sin_addr.S_un.S_addr = IpToUint(destIp);
        row.DestinationPrefix.PrefixLength = prefixLen;

        row.NextHop.si_family = AF_INET;
        row.NextHop.Ipv4.sin_addr.S_un.S_addr = IpToUint(nextHopIp);

        // Win32 API call 2/4 — CreateIpForwardEntry2 with row.InterfaceLuid set to the route's own interface.
        WIN32_ERROR createRes = PInvoke.CreateIpForwardEntry2(in row);
        // ERROR_INVALID_PARAMETER (87) is observed when a stale/unresolvable row blocks re-add.
        // Retry exactly once: best-effort delete, then re-add.
        if (createRes == ERROR_INVALID_PARAMETER)
        {
            _logger.LogDebug("CreateIpForwardEntry2 {Dest}/{Len} returned 87 — deleting stale route and retrying", destIp, prefixLen);

            // Win32 API call 3/4 — delete stale route and retry creation.
            PInvoke.DeleteIpForwardEntry2(in row);
            // Win32 API call 4/4 — retry CreateIpForwardEntry2 after delete attempt.
            createRes = PInvoke.CreateIpForwardEntry2(in row);
        }
        switch (createRes)
        {
            // NO_ERROR=success; ERROR_OBJECT_ALREADY_EXISTS=route already exists — both are tracked.
            case WIN32_ERROR.NO_ERROR:
            case ERROR_OBJECT_ALREADY_EXISTS:
                // An already-existing route is tracked as well, so Clear will delete it even if
                // another component added it.
                _routes.Add(row);
                _logger.LogDebug("Route {Dest}/{Len} → {Gw} via ifIndex={Idx} added",
                    destIp, prefixLen, nextHopIp, ifIndex);
                break;
            default:
                string msg = $"CreateIpForwardEntry2 {destIp}/{prefixLen} → {nextHopIp} (ifIndex={ifIndex}) failed: {createRes}";
                if (critical)
                {
                    // Critical routes gate tunnel connectivity — failure here means VPN is non-functional.
                    throw new InvalidOperationException(msg);
                }
                // Non-critical route is best-effort: log a warning and skip.
                _logger.LogWarning(msg);
                break;
        }
    }

    public void Add(IPAddress dest, int prefixLength, string nextHopIp, uint ifIndex)
    {
        // Only IPv4 is handled; the row builder sets AF_INET, so other families are skipped
        // instead of failing.
        if (dest.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
        {
            _logger.LogDebug("Skipping non-IPv4 route target {Dest}", dest);
            return;
        }

        // The cast truncates values outside 0 to 255; callers should pass 0 to 32.
        Add(dest.ToString(), (byte)prefixLength, nextHopIp, ifIndex);
    }

    /// <summary>
    /// Iterates tracked routes and calls DeleteIpForwardEntry2 on each. ERROR_FILE_NOT_FOUND=already gone (ok). Other codes logged at debug.
    /// </summary>
    public void Clear()
    {
        // Routes are deleted in reverse order of addition. The list is always emptied, even when
        // some deletes fail, so a later Clear never retries them.
        for (int i = _routes.Count - 1; i >= 0; i--)
        {
            MIB_IPFORWARD_ROW2 route = _routes[i];
            // Tear down the route we previously added.
            WIN32_ERROR routeRes = PInvoke.DeleteIpForwardEntry2(in route);
            switch (routeRes)
            {
                // NO_ERROR=success and ERROR_FILE_NOT_FOUND=route gone already: both benign, skip to next iteration.
                case WIN32_ERROR.NO_ERROR:
                case ERROR_FILE_NOT_FOUND:
                    break;
                default:
                    _logger.LogDebug("DeleteIpForwardEntry2 result={Error}", routeRes);
                    break;
            }
        }
        _routes.Clear();
    }

    private static uint IpToUint(string ip) =>
        TordaRen.Common.Network.NetworkUtils.ConvertIPAddressV4ToNetworkOrderUint(System.Net.IPAddress.Parse(ip));
}
