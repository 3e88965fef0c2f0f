using System;
using System.Collections.Generic;
using System.Net;
using TordaRen.Common.Network;
using TordaRen.Service.Features.Vpn;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.NetworkManagement.IpHelper;
using Windows.Win32.NetworkManagement.Ndis;
using Windows.Win32.Networking.WinSock;

namespace TordaRen.Service.Infrastructure.Network;

/// <summary>
/// Owns the tunnel adapter's IPv4 setup. Configure must run before CompleteTunnelRouting, since
/// routing and DNS depend on the adapter index and GUID it stores. Dispose undoes routes, address
/// and DNS in that order.
/// </summary>
internal sealed class WintunNetworkConfigurator : IDisposable
{
    private readonly ILogger _logger;

    private const ADDRESS_FAMILY AF_INET = ADDRESS_FAMILY.AF_INET;
    private const uint NoError = 0u;
    private const uint INFINITE_LIFETIME = uint.MaxValue;
    private const uint RouteMetric = 5u;
    private const NL_ROUTE_PROTOCOL MIB_IPPROTO_NETMGMT = NL_ROUTE_PROTOCOL.RouteProtocolNetMgmt;
    // Named constants for WIN32_ERROR comparisons.
    private const WIN32_ERROR ERROR_FILE_NOT_FOUND = WIN32_ERROR.ERROR_FILE_NOT_FOUND;
    private const WIN32_ERROR ERROR_INVALID_PARAMETER = WIN32_ERROR.ERROR_INVALID_PARAMETER;
    private const WIN32_ERROR ERROR_OBJECT_ALREADY_EXISTS = WIN32_ERROR.ERROR_OBJECT_ALREADY_EXISTS;
    // Host route prefix length (/32).
    private const byte HostPrefixLength = 32;
    // /1 split prefix for the full-tunnel two-half technique.
    private const byte FullTunnelHalfPrefixLength = 1;
    private const string ZeroAddress = "0.0.0.0";
    private const string FullTunnelSecondHalf = "128.0.0.0";
    // Public Cloudflare resolver used when the tunnel doesn't push a DNS server.
    private const string FallbackDnsServer = "1.1.1.1";

    private readonly IpForwardRouteTable _fullTunnelRoutes;

    private uint _adapterIndex;
    private bool _fullTunnelRoutesActive;

    public string? AssignedIp { get; private set; }

    public uint WintunAdapterIndex => _adapterIndex;
    private NET_LUID_LH _adapterLuid;
    private uint _nteContext;
    private bool _ipAssigned;
    private bool _dnsConfigured;
    private Guid _adapterGuid;
    private string? _effectiveDns;

    // Physical server-host route — stored separately so UpdateServerHostRoute can
    // delete and re-add it when the upstream gateway changes.
    private MIB_IPFORWARD_ROW2? _serverHostRoute;
    // Individually tracked non-critical routes added by AddRoute.
    // Full-tunnel routes live in IpForwardRouteTable (TordaRen.Service.Features.Vpn).
    private readonly List<MIB_IPFORWARD_ROW2> _addedRoutes;

    public WintunNetworkConfigurator(ILogger logger)
    {
        _logger = logger;
        _fullTunnelRoutes = new IpForwardRouteTable(_logger);
        _addedRoutes      = new List<MIB_IPFORWARD_ROW2>();
    }

    /// <summary>
    /// Step 1 of full configuration: resolve the LUID to an interface index, set the MTU,
    /// assign the IP and add the server-host route through the physical gateway.
    /// </summary>
    public void Configure(ulong adapterLuid, Guid adapterGuid,
                          string assignedIp, byte prefixLength,
                          string serverIp, string physicalGatewayIp, uint physicalIfIndex,
                          int mtu = 1500)
    {
        _adapterGuid = adapterGuid;
        _adapterLuid = new NET_LUID_LH { Value = adapterLuid };

        WIN32_ERROR indexRes = PInvoke.ConvertInterfaceLuidToIndex(in _adapterLuid, out _adapterIndex);
        if ((uint)indexRes != NoError)
        {
            throw new InvalidOperationException($"ConvertInterfaceLuidToIndex failed: {indexRes}");
        }

        SetMtu(_adapterLuid, mtu);

        AssignIp(assignedIp, prefixLength);

        // Pins the VPN server's address to the physical gateway as a /32, so the encrypted traffic
        // itself is not drawn into the tunnel once the /1 routes go in. It is critical, so a
        // failure aborts configuration.
        _serverHostRoute = AddRoute(
            destIp:       serverIp,
            prefixLen:    HostPrefixLength,
            nextHopIp:    physicalGatewayIp,
            ifIndex:      physicalIfIndex,
            critical:     true
        );

        _logger.LogInformation("Wintun foundation configured: IP={Ip}/{Prefix}, serverRoute={Server} → {Gw}, adapterIdx={Idx}",
            assignedIp, prefixLength, serverIp, physicalGatewayIp, _adapterIndex);
    }

    /// <summary>
    /// Step 2 of full configuration: assign DNS (server-pushed or Cloudflare fallback)
    /// and optionally inject the full-tunnel /1 routes through the Wintun adapter.
    /// </summary>
    /// <param name="dnsServer">Primary DNS entry (CFG_REPLY.DnsServers[0]). Empty → Cloudflare fallback.</param>
    /// <param name="injectFullTunnelRoutes">True to install the 0.0.0.0/1 + 128.0.0.0/1 default-route pair.</param>
    public void CompleteTunnelRouting(string? dnsServer, bool injectFullTunnelRoutes)
    {
        ConfigureDns(_adapterGuid, dnsServer, out var effectiveDns);
        _effectiveDns = effectiveDns;
        SetFullTunnelRoutes(injectFullTunnelRoutes);
        _logger.LogInformation("Wintun tunnel routing configured: dns={Dns} (source: {DnsSrc}), fullTunnel={FullTunnel}",
            string.IsNullOrEmpty(effectiveDns) ? "(none)" : effectiveDns,
            string.IsNullOrEmpty(dnsServer) ? "Cloudflare fallback" : "server CFG_REPLY",
            injectFullTunnelRoutes);
    }

    /// <summary>
    /// Idempotent: installs or removes the full-tunnel /1 pair.
    /// No-op before the adapter index is known.
    /// </summary>
    public void SetFullTunnelRoutes(bool inject)
    {
        // An index of 0 means Configure has not resolved the adapter yet. Returning here also
        // keeps _fullTunnelRoutesActive false, so a later call still installs the routes.
        if (_adapterIndex == 0) return;
        if (inject == _fullTunnelRoutesActive) return;   // already in requested state

        if (!inject)
        {
            _fullTunnelRoutes.Clear();
            _fullTunnelRoutesActive = false;
            _logger.LogInformation("Full-tunnel /1 routes removed");
            return;
        }

        // On-link routes: next hop 0.0.0.0 through the Wintun interface index.
        _fullTunnelRoutes.Add(ZeroAddress,              FullTunnelHalfPrefixLength, ZeroAddress, _adapterIndex);
        _fullTunnelRoutes.Add(FullTunnelSecondHalf,     FullTunnelHalfPrefixLength, ZeroAddress, _adapterIndex);
        _fullTunnelRoutesActive = true;
        _logger.LogInformation("Full-tunnel /1 routes added via Wintun ifIndex={Idx}", _adapterIndex);
    }

    /// <summary>Replace the assigned IP (e.g. after in-tunnel reconnect reassigns an address).</summary>
    public void UpdateAssignedIp(string newIp, byte prefixLength)
    {
        // The old address is removed first, and _nteContext is overwritten by the next AssignIp,
        // so only one tunnel address is held at a time. If AssignIp throws, the adapter has no
        // address and AssignedIp still shows the old value.
        RemoveIp();
        AssignIp(newIp, prefixLength);
    }

    /// <summary>
    /// Re-applies the previously stored DNS entry onto the Wintun adapter's Tcpip key.
    /// No-op when DNS was never configured.
    /// </summary>
    public void RefreshDns()
    {
        // _effectiveDns is set only by CompleteTunnelRouting, so it is null until then.
        if (_effectiveDns is null) return;
        SetDns(_adapterGuid, _effectiveDns);
        _logger.LogInformation("DNS re-applied on Wintun adapter: {Dns}", _effectiveDns);
    }

    /// <summary>
    /// Deletes the existing server host route and re-adds it against a new physical
    /// upstream gateway. The new route is added as critical: failure throws.
    /// </summary>
    public void UpdateServerHostRoute(string serverIp, string physicalGatewayIp, uint physicalIfIndex)
    {
        if (_serverHostRoute.HasValue)
        {
            var old = _serverHostRoute.Value;
            var res = PInvoke.DeleteIpForwardEntry2(in old);
            switch (res)
            {
                case WIN32_ERROR.NO_ERROR:
                // A missing route counts as removed; any other failure is only logged. The re-add
                // below still goes ahead.
                case ERROR_FILE_NOT_FOUND:
                    break;
                default:
                    _logger.LogDebug("DeleteIpForwardEntry2 (old server host route): {Error}", res);
                    break;
            }
            _serverHostRoute = null;
        }

        _serverHostRoute = AddRoute(
            destIp:       serverIp,
            prefixLen:    HostPrefixLength,
            nextHopIp:    physicalGatewayIp,
            ifIndex:      physicalIfIndex,
            critical:     true);

        if (_serverHostRoute.HasValue)
        {
            _logger.LogInformation("Server host route updated: {Ip}/32 → {Gw} via ifIndex={Idx}",
                serverIp, physicalGatewayIp, physicalIfIndex);
        }
        else
        {
            _logger.LogWarning("Server host route update failed — route not tracked: {Ip}/32 → {Gw} via ifIndex={Idx}",
                serverIp, physicalGatewayIp, physicalIfIndex);
        }
    }

    // ------------------------------------------------------------------ cleanup

    public void Dispose()
    {
        if (_serverHostRoute.HasValue)
        {
            var route = _serverHostRoute.Value;
            WIN32_ERROR routeRes = PInvoke.DeleteIpForwardEntry2(in route);
            switch (routeRes)
            {
                case WIN32_ERROR.NO_ERROR:
                case ERROR_FILE_NOT_FOUND:
                    break;
                default:
                    _logger.LogDebug("DeleteIpForwardEntry2 (server host route) result={Error}", routeRes);
                    break;
            }
            _serverHostRoute = null;
        }

        // Routes are deleted in reverse order of creation. A failed delete is logged and not
        // retried, and the list is cleared anyway.
        for (int i = _addedRoutes.Count - 1; i >= 0; i--)
        {
            MIB_IPFORWARD_ROW2 route = _addedRoutes[i];
            WIN32_ERROR routeRes = PInvoke.DeleteIpForwardEntry2(in route);
            switch (routeRes)
            {
                case WIN32_ERROR.NO_ERROR:
                case ERROR_FILE_NOT_FOUND:
                    break;
                default:
                    _logger.LogDebug("DeleteIpForwardEntry2 result={Error}", routeRes);
                    break;
            }
        }
        _addedRoutes.Clear();

        _fullTunnelRoutes.Clear();
        RemoveIp();
        // DNS is cleared only if CompleteTunnelRouting ran; otherwise the adapter's NameServer
        // value is left as it is.
        if (_dnsConfigured) ClearDns(_adapterGuid);
        _logger.LogInformation("Wintun network configuration removed");
    }

    // ------------------------------------------------------------------ IP

    private void AssignIp(string ip, byte prefixLength)
    {
        uint ip32  = IpToUint(ip);
        uint mask32 = PrefixToMaskUint(prefixLength);

        // The NTE context is stored so that RemoveIp can delete exactly this address later.
        uint result = PInvoke.AddIPAddress(ip32, mask32, _adapterIndex, out _nteContext, out _);
        if (result != NoError)
        {
            throw new InvalidOperationException($"AddIPAddress {ip}/{prefixLength} failed: {result}");
        }

        _ipAssigned = true;
        AssignedIp = ip;
        _logger.LogInformation("IP {Ip}/{Prefix} assigned to adapter ifIndex={Idx}", ip, prefixLength, _adapterIndex);
    }

    private void RemoveIp()
    {
        // Dispose and UpdateAssignedIp can both call this, and this guard makes a second call a
        // no-op. The flag is reset even if the delete fails or throws.
        if (!_ipAssigned) return;
        try
        {
            uint res = PInvoke.DeleteIPAddress(_nteContext);
            const uint ErrorFileNotFound = 2; // Win32 ERROR_FILE_NOT_FOUND as a raw code
            switch (res)
            {
                case 0:                      // NoError
                case ErrorFileNotFound:      // already gone
                    break;
                default:
                    _logger.LogDebug("DeleteIPAddress result={Error} (adapter may already be gone)", res);
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "DeleteIPAddress threw (adapter may already be gone)");
        }
        _ipAssigned = false;
    }

    // ------------------------------------------------------------------ MTU

    private void SetMtu(NET_LUID_LH adapterLuid, int mtu)
    {
        MIB_IPINTERFACE_ROW iface = new()
        {
            Family = AF_INET,
            InterfaceLuid = adapterLuid
        };

        // The row is read first so that SetIpInterfaceEntry writes back every field of the current
        // interface. Only MTU, SitePrefixLength and DadTransmits are changed.
        WIN32_ERROR getRes = PInvoke.GetIpInterfaceEntry(ref iface);
        if ((uint)getRes != NoError)
        {
            throw new InvalidOperationException($"GetIpInterfaceEntry failed: {getRes}");
        }

        iface.NlMtu = (uint)mtu;
        // SitePrefixLength is IPv6-only; it must be zero for IPv4.
        iface.SitePrefixLength = 0;
        // DAD not applicable on P2P TUN; disable to avoid delayed address activation.
        iface.DadTransmits = 0;

        WIN32_ERROR setRes = PInvoke.SetIpInterfaceEntry(ref iface);
        if ((uint)setRes != NoError)
        {
            throw new InvalidOperationException($"SetIpInterfaceEntry (mtu={mtu}) failed: {setRes}");
        }

        _logger.LogInformation("MTU set to {Mtu} on adapter LUID={Luid}", mtu, adapterLuid);
    }

    // ------------------------------------------------------------------ DNS

    private void ConfigureDns(Guid adapterGuid, string? dnsServer, out string? effectiveDns)
    {
        // CFG_REPLY.DnsServers[0] is the primary source; the Cloudflare fallback
        // is used when the server pushes no DNS entry.
        effectiveDns = !string.IsNullOrEmpty(dnsServer) ? dnsServer : FallbackDnsServer;
        SetDns(adapterGuid, effectiveDns);
        _dnsConfigured = true;
    }

    // Returns the row on success or when the route already exists (caller must own it).
    private MIB_IPFORWARD_ROW2? AddRoute(string destIp, byte prefixLen, string nextHopIp, uint ifIndex, bool critical = false)
    {
        // Win32 API call 1/4 — see IpForwardRouteTable.Add() for the same error-handling contract.
        WIN32_ERROR luidRes = PInvoke.ConvertInterfaceIndexToLuid(ifIndex, out NET_LUID_LH nextHopLuid);
        if ((uint)luidRes != NoError)
        {
            string luidMsg = $"ConvertInterfaceIndexToLuid(ifIndex={ifIndex}) failed: {luidRes}";
            if (critical)
            {
                throw new InvalidOperationException(luidMsg);
            }
            _logger.LogWarning(luidMsg);
            return null;
        }

        MIB_IPFORWARD_ROW2 row = new()
        {
            InterfaceLuid = nextHopLuid,
            InterfaceIndex = ifIndex,
            ValidLifetime = INFINITE_LIFETIME,
            PreferredLifetime = INFINITE_LIFETIME,
            Metric = RouteMetric,
            Protocol = MIB_IPPROTO_NETMGMT
        };
        row.DestinationPrefix.Prefix.si_family = AF_INET;
        row.DestinationPrefix.Prefix.Ipv4.sin_addr.S_un.S_addr = IpToUint(destIp);
        row.DestinationPrefix.PrefixLength = prefixLen;
        row.NextHop.si_family = AF_INET;
        row.NextHop.Ipv4.sin_addr.S_un.S_addr = IpToUint(nextHopIp);

        WIN32_ERROR createRes = PInvoke.CreateIpForwardEntry2(in row);
        // ERROR_INVALID_PARAMETER (87) → stale/unroutable row blocking re-add; delete and retry once.
        if (createRes == ERROR_INVALID_PARAMETER)
        {
            _logger.LogDebug("CreateIpForwardEntry2 {Dest}/{Len} returned 87 — deleting stale route and retrying", destIp, prefixLen);
            PInvoke.DeleteIpForwardEntry2(in row);
            createRes = PInvoke.CreateIpForwardEntry2(in row);
        }
        // An existing route is returned but never added to _addedRoutes. Only the server host
        // route field tracks it, so Dispose can delete a route this class did not create.
        if (createRes == ERROR_OBJECT_ALREADY_EXISTS)
        {
            _logger.LogWarning("Route {Dest}/{Len} already exists — returning row for caller to track", destIp, prefixLen);
            return row;
        }
        if ((uint)createRes != NoError)
        {
            string msg = $"CreateIpForwardEntry2 {destIp}/{prefixLen} → {nextHopIp} (ifIndex={ifIndex}) failed: {createRes}";
            if (critical)
            {
                throw new InvalidOperationException(msg);
            }
            _logger.LogWarning(msg);
            return null;
        }

        // Critical rows are tracked by the caller in _serverHostRoute, so adding them here as well
        // would delete them twice on Dispose.
        if (!critical)
        {
            _addedRoutes.Add(row);
        }

        _logger.LogInformation("Route {Dest}/{Len} → {Gw} via ifIndex={Idx} added", destIp, prefixLen, nextHopIp, ifIndex);
        return row;
    }


    // DNS is written directly to the adapter's Tcpip registry key as a single REG_SZ value.
    private void SetDns(Guid adapterGuid, string dnsServer)
    {
        ApplyDnsSettings(adapterGuid, dnsServer);
    }

    private void ClearDns(Guid adapterGuid)
    {
        ApplyDnsSettings(adapterGuid, null);
    }

    // Equivalent to: netsh interface ip set dns name="<wintunAlias>" static <nameServer>
    // Writes directly to the Tcpip registry key under the adapter's GUID — the same key
    // the network stack reads when resolving DNS for the interface.
    private void ApplyDnsSettings(Guid adapterGuid, string? dnsServer)
    {
        string keyPath = $@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\{adapterGuid:B}";

        // Writing under HKLM needs administrator or service rights; otherwise OpenSubKey throws.
        using var key = Registry.LocalMachine.OpenSubKey(keyPath, writable: true);
        if (key is null)
        {
            // A missing key is an error only when setting DNS. When clearing, a missing key means
            // the adapter is already gone.
            if (dnsServer is not null)
            {
                throw new InvalidOperationException($"Tcpip registry key not found for adapter {adapterGuid:B}");
            }
            return;   // ClearDns — key already gone
        }

        // Clearing writes an empty string rather than deleting the value.
        key.SetValue("NameServer", dnsServer ?? string.Empty, RegistryValueKind.String);
    }

    // ------------------------------------------------------------------ helpers

    private static uint IpToUint(string ip) =>
        NetworkUtils.ConvertIPAddressV4ToNetworkOrderUint(IPAddress.Parse(ip));

    private static uint PrefixToMaskUint(byte prefix)
    {
        // Prefix 0 is handled apart because shifting a 32-bit value by 32 in C# shifts by 0 and
        // would give an all-ones mask instead of an empty one.
        if (prefix == 0)
        {
            return 0u;
        }

        // Host-order mask: the top `prefix` bits set.
        uint horizontalBitMask = unchecked((uint)(-1 << (32 - prefix)));

        // AddIPAddress expects the mask in network byte order, so swap on little-endian hosts.
        return BitConverter.IsLittleEndian ? System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(horizontalBitMask) : horizontalBitMask;
    }
}
