/*
 * Configures a tunnel adapter's IPv4 networking on Windows and removes it again on Dispose.
 * Configure must run first: it resolves the adapter index from the LUID, sets the MTU, assigns the
 * address and adds a /32 host route to the VPN server through the physical gateway.
 * CompleteTunnelRouting then writes DNS into the adapter's Tcpip registry key and can add two /1
 * routes through the tunnel. Later calls move the server route, swap the address, re-apply DNS or
 * toggle full-tunnel routing.
 */
using TordaRen.Common.Network;
using TordaRen.Service.Features.Vpn;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System.Net;
using System.Net.Sockets;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.NetworkManagement.IpHelper;
using Windows.Win32.NetworkManagement.Ndis;
using Windows.Win32.Networking.WinSock;

namespace TordaRen.Service.Infrastructure.Network;

internal sealed class TunnelNetworkConfigurator : IDisposable {
    private const ADDRESS_FAMILY AF_INET = ADDRESS_FAMILY.AF_INET;
    private const uint NoError = 0;
    private const uint INFINITE_LIFETIME = 0xFFFFFFFF;
    private const WIN32_ERROR ERROR_FILE_NOT_FOUND = WIN32_ERROR.ERROR_FILE_NOT_FOUND;
    private const WIN32_ERROR ERROR_OBJECT_ALREADY_EXISTS = WIN32_ERROR.ERROR_OBJECT_ALREADY_EXISTS;
    private const WIN32_ERROR ERROR_NOT_FOUND = WIN32_ERROR.ERROR_NOT_FOUND;
    private const byte HostPrefixLength = 32;
    private const byte FullTunnelHalfPrefixLength = 1;
    private const string ZeroAddress = "0.0.0.0";
    private const string FullTunnelSecondHalf = "128.0.0.0";
    private const string FallbackDnsServer = "1.1.1.1";

    /// <summary>
    /// Separate tables let the server route and the full-tunnel routes be cleared independently of
    /// each other.
    /// </summary>
    private readonly IpForwardingRouteTable _serverRoute;
    private readonly IpForwardingRouteTable _fullTunnelRoutes;
    private readonly ILogger _logger;

    /// <summary>
    /// Stays 0 until Configure fills it; SetFullTunnelRoutes treats 0 as not yet configured.
    /// </summary>
    private uint _adapterIndex;
    private bool _fullTunnelRoutesActive;
    private NET_LUID_LH _adapterLuid;
    /// <summary>
    /// Null whenever no address is assigned; RemoveIp deletes exactly this row.
    /// </summary>
    private MIB_UNICASTIPADDRESS_ROW? _unicastAddress;
    private bool _dnsConfigured;
    private Guid _adapterGuid;
    /// <summary>
    /// Null until CompleteTunnelRouting runs, which makes RefreshDns a no-op before then.
    /// </summary>
    private string? _effectiveDns;

    public TunnelNetworkConfigurator(ILogger logger) {
        _logger = logger;
        _serverRoute = new IpForwardingRouteTable(_logger);
        _fullTunnelRoutes = new IpForwardingRouteTable(_logger);
    }

    public string? AssignedIp { get; private set; }
    public uint TunnelAdapterIndex => _adapterIndex;
    public ulong AdapterLuid => _adapterLuid.Value;

    /// <summary>
    /// Each failed step throws InvalidOperationException. Steps already applied, such as the MTU or
    /// the address, stay in place and are left for Dispose to undo.
    /// </summary>
    public void Configure(
        ulong adapterLuid,
        Guid adapterGuid,
        string assignedIp,
        byte prefixLength,
        string serverIp,
        string physicalGatewayIp,
        uint physicalIfIndex,
        int mtu = 1500) {
        _adapterGuid = adapterGuid;
        _adapterLuid = new NET_LUID_LH { Value = adapterLuid };

        // Writes the interface index straight into _adapterIndex, which the full-tunnel routes use
        // as their interface.
        var luidResult = PInvoke.ConvertInterfaceLuidToIndex(in _adapterLuid, out _adapterIndex);
        if (luidResult != WIN32_ERROR.NO_ERROR)
            throw new InvalidOperationException($"ConvertInterfaceLuidToIndex failed: {luidResult}");

        SetMtu(_adapterLuid, mtu);
        AssignIp(assignedIp, prefixLength);

        // Server host route must precede any 0.0.0.0/1 default — otherwise the
        // tunnel adapter's longest-prefix match captures our own outer IKE/ESP
        // packets to the VPN server and pushes them back into the loop.
        _serverRoute.Add(serverIp, HostPrefixLength, physicalGatewayIp, physicalIfIndex, critical: true);

        _logger.LogInformation(
            "Tunnel foundation configured: IP={Ip}/{Prefix}, serverRoute={Server} → {Gw}, adapterIdx={Idx}",
            assignedIp, prefixLength, serverIp, physicalGatewayIp, _adapterIndex);
    }

    /// <summary>
    /// An empty or null dnsServer falls back to 1.1.1.1. The log line reports which source was
    /// used.
    /// </summary>
    public void CompleteTunnelRouting(string dnsServer, bool injectFullTunnelRoutes) {
        ConfigureDns(_adapterGuid, dnsServer, out var effectiveDns);
        _effectiveDns = effectiveDns;

        SetFullTunnelRoutes(injectFullTunnelRoutes);

        _logger.LogInformation(
            "Tunnel routing configured: dns={Dns} (source: {DnsSrc}), fullTunnel={FullTunnel}",
            string.IsNullOrEmpty(effectiveDns) ? "(none)" : effectiveDns,
            !string.IsNullOrEmpty(dnsServer) ? "server CFG_REPLY" : "Cloudflare fallback",
            injectFullTunnelRoutes);
    }

    public void SetFullTunnelRoutes(bool inject) {
        if (_adapterIndex == 0) return;
        // Repeating the current state is a no-op, so toggling cannot add duplicate rows or clear
        // twice.
        if (inject == _fullTunnelRoutesActive) return;

        if (!inject) {
            _fullTunnelRoutes.Clear();
            _fullTunnelRoutesActive = false;
            _logger.LogInformation("Full-tunnel /1 routes removed");
            return;
        }

        // Two /1 routes cover all of IPv4 but are less specific than any /8+
        // LAN prefix or /32 server host route, so a remote full-tunnel server
        // cannot hijack our way to itself or the user's gateway.
        _fullTunnelRoutes.Add(ZeroAddress, FullTunnelHalfPrefixLength, ZeroAddress, _adapterIndex, critical: false);
        _fullTunnelRoutes.Add(FullTunnelSecondHalf, FullTunnelHalfPrefixLength, ZeroAddress, _adapterIndex, critical: false);
        _fullTunnelRoutesActive = true;
        _logger.LogInformation("Full-tunnel /1 routes added via tunnel ifIndex={Idx}", _adapterIndex);
    }

    // Removes the old address and assigns the new one.
    public void UpdateAssignedIp(string newIp, byte prefixLength) {
        // RemoveIp does nothing when no address is recorded. If AssignIp then throws, the adapter
        // is left with no recorded address.
        RemoveIp();
        AssignIp(newIp, prefixLength);
    }

    public void RefreshDns() {
        if (_effectiveDns is null) return;
        SetDns(_adapterGuid, _effectiveDns);
        _logger.LogInformation("DNS re-applied on tunnel adapter: {Dns}", _effectiveDns);
    }

    public void UpdateServerHostRoute(string serverIp, string physicalGatewayIp, uint physicalIfIndex) {
        // The old route is removed before the new one is added. If the critical Add throws, no
        // server host route remains.
        _serverRoute.Clear();
        _serverRoute.Add(serverIp, HostPrefixLength, physicalGatewayIp, physicalIfIndex, critical: true);
        _logger.LogInformation(
            "Server host route updated: {Ip}/32 → {Gw} via ifIndex={Idx}",
            serverIp, physicalGatewayIp, physicalIfIndex);
    }

    /// <summary>
    /// Routes are removed first, then the address, then DNS, which is cleared only if
    /// CompleteTunnelRouting set it.
    /// </summary>
    public void Dispose() {
        _serverRoute.Clear();
        _fullTunnelRoutes.Clear();
        RemoveIp();
        if (_dnsConfigured)
            ClearDns(_adapterGuid);
        _logger.LogInformation("Tunnel network configuration removed");
    }

    /// <summary>
    /// If the address already exists, it is deleted and created once more. Any remaining failure
    /// throws.
    /// </summary>
    private void AssignIp(string ip, byte prefixLength) {
        var row = new MIB_UNICASTIPADDRESS_ROW {
            InterfaceLuid = _adapterLuid,
            OnLinkPrefixLength = prefixLength,
            ValidLifetime = INFINITE_LIFETIME,
            PreferredLifetime = INFINITE_LIFETIME,
            PrefixOrigin = NL_PREFIX_ORIGIN.IpPrefixOriginManual,
            SuffixOrigin = NL_SUFFIX_ORIGIN.NlsoManual,
            DadState = NL_DAD_STATE.NldsPreferred
        };
        row.Address.si_family = AF_INET;
        row.Address.Ipv4.sin_addr.S_un.S_addr = IpToUint(ip);

        var result = PInvoke.CreateUnicastIpAddressEntry(in row);
        if (result == WIN32_ERROR.ERROR_OBJECT_ALREADY_EXISTS) {
            _logger.LogWarning("Address {Ip}/{Prefix} already present on the adapter — replacing it", ip, prefixLength);
            PInvoke.DeleteUnicastIpAddressEntry(in row);
            result = PInvoke.CreateUnicastIpAddressEntry(in row);
        }
        if (result != WIN32_ERROR.NO_ERROR)
            throw new InvalidOperationException($"CreateUnicastIpAddressEntry {ip}/{prefixLength} failed: {result}");

        // The row is kept so that RemoveIp can delete the same entry later.
        _unicastAddress = row;
        AssignedIp = ip;
        _logger.LogInformation(
            "IP {Ip}/{Prefix} assigned to adapter LUID=0x{Luid:X16} (ifIndex={Idx})",
            ip, prefixLength, _adapterLuid.Value, _adapterIndex);
    }

    private void RemoveIp() {
        // The field is cleared before deleting, so a second call is a no-op even when the delete
        // reports an error.
        if (_unicastAddress is not { } row) return;
        _unicastAddress = null;

        var result = PInvoke.DeleteUnicastIpAddressEntry(in row);
        switch (result) {
            case WIN32_ERROR.NO_ERROR:
            case ERROR_FILE_NOT_FOUND:
            case ERROR_NOT_FOUND:
                break;
            default:
                _logger.LogDebug("DeleteUnicastIpAddressEntry result={Error} (adapter may already be gone)", result);
                break;
        }
    }

    /// <summary>
    /// A read-modify-write: GetIpInterfaceEntry fills the row from Family and InterfaceLuid, and
    /// only the changed fields are written back.
    /// </summary>
    private void SetMtu(NET_LUID_LH adapterLuid, int mtu) {
        var row = new MIB_IPINTERFACE_ROW {
            Family = AF_INET,
            InterfaceLuid = adapterLuid
        };

        var getResult = PInvoke.GetIpInterfaceEntry(ref row);
        if (getResult != WIN32_ERROR.NO_ERROR)
            throw new InvalidOperationException($"GetIpInterfaceEntry failed: {getResult}");

        row.NlMtu = (uint)mtu;
        row.SitePrefixLength = 0;
        // Sets duplicate address detection transmissions to zero, alongside the zero site prefix
        // length.
        row.DadTransmits = 0;

        var setResult = PInvoke.SetIpInterfaceEntry(ref row);
        if (setResult != WIN32_ERROR.NO_ERROR)
            throw new InvalidOperationException($"SetIpInterfaceEntry (mtu={mtu}) failed: {setResult}");

        _logger.LogInformation("MTU set to {Mtu} on adapter LUID={Luid}", mtu, adapterLuid);
    }

    private void ConfigureDns(Guid adapterGuid, string dnsServer, out string effectiveDns) {
        effectiveDns = !string.IsNullOrEmpty(dnsServer) ? dnsServer : FallbackDnsServer;
        SetDns(adapterGuid, effectiveDns);
        _dnsConfigured = true;
    }

    private void SetDns(Guid adapterGuid, string dnsServer) {
        ApplyDnsSettings(adapterGuid, dnsServer);
    }

    private void ClearDns(Guid adapterGuid) {
        ApplyDnsSettings(adapterGuid, null);
    }

    /// <summary>
    /// Writes NameServer under the adapter's Tcpip interface key, with the GUID formatted in
    /// braces. A null value writes an empty string. A missing key throws only when setting DNS, not
    /// when clearing it.
    /// </summary>
    private void ApplyDnsSettings(Guid adapterGuid, string? dnsServer) {
        using var key = Registry.LocalMachine.OpenSubKey(
            $@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\{adapterGuid:B}",
            writable: true);
        if (key is null) {
            if (dnsServer != null)
                throw new InvalidOperationException($"Tcpip registry key not found for adapter {adapterGuid:B}");
            return;
        }

        key.SetValue("NameServer", dnsServer ?? string.Empty);
    }

    /// <summary>
    /// Returns the address in network byte order, as the S_addr fields above expect.
    /// </summary>
    private static uint IpToUint(string ip) => NetworkUtils.ConvertIPAddressV4ToNetworkOrderUint(IPAddress.Parse(ip));
}
