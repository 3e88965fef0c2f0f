using TordaRen.Build.Variables;
using TordaRen.Service.Features.Settings;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography.X509Certificates;
using TordaRen.Common.Network;
using TordaRen.Service.Features.SplitTunneling;
using TordaRen.Service.Features.SplitTunneling.PerRoute;
using TordaRen.Service.Infrastructure;
using TordaRen.Service.Infrastructure.Network;
using TordaRen.Tunnel;
using TordaRen.Tunnel.Abstract;
using TordaRen.Tunnel.Ipsec;
using Microsoft.Extensions.Logging;
using Windows.Win32;

namespace TordaRen.Service.Features.Vpn.ConnectionLifecycle;

/// <summary>
/// Per-connection data fixed at resolve time; only the physical route fields change, and only
/// through UpdatePhysicalRouteIfChanged.
/// </summary>
internal sealed class WintunConnectionState
{
    public string CityCode { get; }
    public string ServerDomain { get; }
    public NetworkCredential Credentials { get; }
    public IPAddress ServerIp { get; }
    public uint PhysicalIpV4 { get; private set; }
    public IPAddress PhysicalLocalIp { get; private set; }
    public PhysicalRoute PhysicalRoute { get; private set; }

    internal WintunConnectionState(
        string cityCode,
        string serverDomain,
        NetworkCredential credentials,
        IPAddress serverIp,
        PhysicalRoute physicalRoute)
    {
        CityCode = cityCode;
        ServerDomain = serverDomain;
        Credentials = credentials;
        ServerIp = serverIp;
        SetPhysicalRoute(physicalRoute);
    }

    internal bool UpdatePhysicalRouteIfChanged(PhysicalRoute newRoute)
    {
        // Only the local IP is compared; a new gateway or interface index on the same local IP is
        // not treated as a change and is not stored.
        var networkChanged = !newRoute.LocalIp.Equals(PhysicalLocalIp);
        if (networkChanged)
        {
            SetPhysicalRoute(newRoute);
        }

        return networkChanged;
    }

    /// <summary>
    /// Called from the constructor, so the attribute tells the compiler PhysicalLocalIp is set
    /// there.
    /// </summary>
    [MemberNotNull(nameof(PhysicalLocalIp))]
    private void SetPhysicalRoute(PhysicalRoute route)
    {
        PhysicalRoute = route;
        PhysicalLocalIp = route.LocalIp;
        // Host-order form of the local IPv4 address, kept next to the IPAddress so both stay in
        // step.
        PhysicalIpV4 = route.LocalIp.ConvertIPAddressV4ToHostOrderUint();
    }
}

internal sealed class WintunVpnConnection : IWintunVpnConnection
{
    private const string AdapterName = "TordaRen";
    /// <summary>
    /// The tunnel address is always configured as a /24, whatever the server assigns; this value is
    /// used both at connect and on address changes.
    /// </summary>
    private const byte TunnelPrefixLength = 24;

    private readonly ILogger _logger;
    private readonly ITunnelEngine _tunnelEngine;
    private readonly WintunNetworkConfigurator _configurator;
    private readonly WintunConnectionState _state;
    private readonly ITcpSessionTerminator _tcpSessions;

    /// <summary>
    ///     A hung resolver must not stall connect: retry with a short
    ///     per‑attempt cap instead.
    /// </summary>
    private static readonly TimeSpan DnsAttemptTimeout = TimeSpan.FromSeconds(1.5);

    private static readonly TimeSpan DnsRetryDelay = TimeSpan.FromMilliseconds(500);

    /// <summary>
    ///     The VPN server's CA certificate, loaded from an embedded resource and
    ///     handed to the tunnel to validate the server's certificate.
    /// </summary>
    private static readonly X509Certificate2 VpnCaCert = LoadVpnCaCert();

    private static X509Certificate2 LoadVpnCaCert()
    {
        var assembly = typeof(WintunVpnConnection).Assembly;

        /*
         * Looked up by file-name suffix rather than the full logical name, so it
         * survives namespace changes.
         */
        var resourceName = assembly.GetManifestResourceNames()
            .Single(n => n.EndsWith("server.cer", StringComparison.Ordinal));

        using var stream = assembly.GetManifestResourceStream(resourceName)!;
        // The array is sized from the stream length, and ReadExactly throws if fewer bytes arrive.
        var bytes = new byte[stream.Length];
        stream.ReadExactly(bytes);
        return X509CertificateLoader.LoadCertificate(bytes);
    }

    private WintunVpnConnection(
        WintunConnectionState state,
        WintunNetworkConfigurator configurator,
        ITunnelEngine tunnelEngine,
        ITcpSessionTerminator tcpSessions,
        ILogger logger)
    {
        _state = state;
        _configurator = configurator;
        _tunnelEngine = tunnelEngine;
        _tcpSessions = tcpSessions;
        _logger = logger;
    }

    public static async Task<WintunConnectionState> CreateState(
        string cityCode,
        string serverDomain,
        NetworkCredential credentials,
        ILogger logger,
        CancellationToken ct)
    {
        IPAddress[] resolved;
        // Retries until a resolve returns or the caller cancels; with 1.5 s per attempt plus 0.5 s
        // delay, an attempt starts about every 2 s.
        while (true)
        {
            using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            attemptCts.CancelAfter(DnsAttemptTimeout);
            try
            {
                resolved = await Dns.GetHostAddressesAsync(
                    serverDomain, AddressFamily.InterNetwork, attemptCts.Token);
                break;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (OperationCanceledException)
            {
                logger.LogWarning("DNS resolve for {Server} timed out after {Timeout}ms — retrying",
                    serverDomain, DnsAttemptTimeout.TotalMilliseconds);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "DNS resolve for {Server} failed — retrying", serverDomain);
            }

            await Task.Delay(DnsRetryDelay, ct);
        }

        // An empty result is not retried, unlike a timeout or error: it fails connect at once.
        if (resolved.Length == 0)
        {
            throw new InvalidOperationException($"Cannot resolve '{serverDomain}' to an IPv4 address");
        }

        // Only the first IPv4 address is used for the server host route and the tunnel.
        var resolvedIp = resolved[0];
        /* Find the physical NIC that reaches the server, before any routes are touched. */
        var physicalRoute = FindPhysicalGateway(resolvedIp);

        return new WintunConnectionState(cityCode, serverDomain, credentials, resolvedIp, physicalRoute);
    }

    public static async Task<WintunVpnConnection> Create(
        WintunConnectionState state,
        ITunnelEngine tunnelEngine,
        IServiceSettingManager serviceSettings,
        ISplitTunnelCoordinator splitTunnelCoordinator,
        ISplitTunnelFullTunnelRouteSync fullTunnelRouteController,
        ITcpSessionTerminator tcpSessions,
        ILogger<VpnConnectionService> logger,
        CancellationToken ct)
    {
        var ipsecConfig = new IpsecTunnelConfiguration
        {
            ServerHost = state.ServerDomain,
            ServerResolvedIp = state.ServerIp,
            AdapterName = AdapterName,
            EapPassword = state.Credentials.Password,
            LocalIdentity = state.Credentials.UserName,
            CaCertificate = VpnCaCert
        };

        // Started before the try, so if StartAsync itself throws the catch block's disposal does
        // not run.
        await tunnelEngine.StartAsync(ipsecConfig, ct);
        WintunNetworkConfigurator? configurator = null;

        try
        {
            /* Log the configuration the server returned, not a locally-derived subnet. */
            logger.LogInformation(
                "Network parameters: IP={Ip}/{Prefix} DNS={Dns} (source: {Src})",
                tunnelEngine.AssignedIp, TunnelPrefixLength,
                string.IsNullOrEmpty(tunnelEngine.DnsServer) ? "(none)" : tunnelEngine.DnsServer,
                "server CFG_REPLY");

            configurator = new WintunNetworkConfigurator(logger);
            // Attached before Configure so the route sync already holds this configurator while
            // routes are set up.
            fullTunnelRouteController.AttachConfigurator(configurator);
            configurator.Configure(
                tunnelEngine.AdapterLuid,
                BuildConfig.Ikev2AdapterGuid,
                tunnelEngine.AssignedIp,
                TunnelPrefixLength,
                state.ServerIp.ToString(),
                state.PhysicalRoute.Gateway,
                state.PhysicalRoute.IfIndex,
                TunnelConfiguration.Mtu);

            /* Split-tunnel destinations are resolved before the default VPN route
             * is swapped in; afterwards the local resolver is only reachable
             * through the tunnel. */
            await splitTunnelCoordinator.PreResolveBeforeFullTunnel(ct);

            var needsFullTunnelRoutes = SplitTunnelPolicy.RequiresFullTunnelRoutes(
                serviceSettings.SplitTunnelingEnabled,
                serviceSettings.SplitTunnelingMode);
            configurator.CompleteTunnelRouting(tunnelEngine.DnsServer, needsFullTunnelRoutes);

            var splitTunnelContext = new SplitTunnelNetworkContext(
                state.PhysicalRoute.Gateway,
                state.PhysicalRoute.IfIndex,
                configurator.WintunAdapterIndex,
                state.ServerIp);
            await splitTunnelCoordinator.OnVpnConnected(splitTunnelContext, ct);

            // Existing TCP sessions opened before the tunnel are flushed, except those to the
            // server, which carry the tunnel itself.
            tcpSessions.FlushTcpSessions(new NetworkAddress<IPAddress>(state.ServerIp));

            return new WintunVpnConnection(state, configurator, tunnelEngine, tcpSessions, logger);
        }
        catch (Exception e)
        {
            // Tunnel and configurator are torn down before rethrowing so a failed connect leaves
            // no adapter or routes behind.
            await tunnelEngine.DisposeAsync();
            configurator?.Dispose();
            // Rethrows with the original stack trace; the throw null after it only satisfies the
            // compiler, since Throw never returns.
            ExceptionDispatchInfo.Capture(e).Throw();
            throw null!;
        }
    }

    /// <summary>
    /// Returns false, with a non-null route, only when the physical route was found and its local
    /// IP is unchanged. Returns true either when no route was found (route is null) or when the
    /// local IP changed.
    /// </summary>
    public bool MustReconnectToUpdateRoute([NotNullWhen(false)] out PhysicalRoute? route)
    {
        route = TryGetPhysicalRoute();
        if (route is not null && !UpdatePhysicalRouteIfChanged(route.Value))
        {
            return false;
        }

        return true;
    }

    public async Task<bool> ReconnectTransport(IPAddress mobikeLocalIp, CancellationToken ct)
    {
        // Forces a physical probe so the engine checks the path over the current network.
        var ok = await _tunnelEngine.ReconnectTransportAsync(
            mobikeLocalIp, ct, forcePhysicalProbe: true);

        if (!ok)
        {
            _logger.LogWarning("Transport reconnect skipped — tunnel engine is not running");
            return false;
        }

        /* In-place recovery got a fresh SA: keep configurator + adapter, refresh what the new SA negotiated. */
        var newIp = _tunnelEngine.AssignedIp;
        // An empty new address keeps the existing one.
        if (!string.IsNullOrEmpty(newIp) && newIp != _configurator.AssignedIp)
        {
            _configurator.UpdateAssignedIp(newIp, TunnelPrefixLength);
        }

        // DNS is refreshed on every successful reconnect, even if the address did not change, and
        // sessions are flushed again as at connect.
        _configurator.RefreshDns();
        _tcpSessions.FlushTcpSessions(new NetworkAddress<IPAddress>(_state.ServerIp));

        return true;
    }

    public async ValueTask DisposeAsync()
    {
        await _tunnelEngine.DisposeAsync();
        _configurator.Dispose();
    }

    /// <summary>
    ///     Gets the current physical network info (best interface or fallback).
    ///     Returns null if no physical adapter is available.
    /// </summary>
    private PhysicalRoute? TryGetPhysicalRoute()
    {
        try
        {
            return FindPhysicalGateway(_state.ServerIp);
        }
        catch (Exception e)
        {
            _logger.LogDebug(e, "Physical gateway lookup failed");
            return null;
        }
    }

    /// <summary>
    ///     Compares the caller-supplied physical network info with what this connection has cached; if the network
    ///     changed (NIC swap, DHCP renew, interface re-bind), updates the cached IP/route. On a change, also refreshes
    ///     the host route via the new gateway so the tunnel server stays reachable.
    /// </summary>
    private bool UpdatePhysicalRouteIfChanged(PhysicalRoute route)
    {
        // Read before the state update, which overwrites it, so the log can show the old address.
        var oldLocalIp = _state.PhysicalLocalIp;

        if (!_state.UpdatePhysicalRouteIfChanged(route))
        {
            return false;
        }

        _logger.LogInformation("Physical network changed: {Old} → {New}", oldLocalIp, route.LocalIp);

        /* Keep the /32 host route to the tunnel server pointed at the new gateway, otherwise traffic to the
           server is routed to the stale next hop. */
        _configurator.UpdateServerHostRoute(_state.ServerIp.ToString(), route.Gateway, route.IfIndex);
        _logger.LogInformation("Physical route updated for reconnect: {Gw} via ifIndex={Idx}", route.Gateway, route.IfIndex);
        return true;
    }

    /// <summary>
    ///     Finds the physical IPv4 gateway the OS would use to reach <paramref name="serverIp"/>.
    ///     Prefers GetBestInterface, returning its gateway IP + IPv4 local IP and local interface index — so the host
    ///     route keeps using the physical gateway (default route flips to VPN), otherwise the tunnel feeds on itself.
    ///     Falls back to scanning active non-TordaRen interfaces when the routing table can't resolve the destination.
    /// </summary>
    private static PhysicalRoute FindPhysicalGateway(IPAddress serverIp)
    {
        var serverIpAddress = serverIp.ConvertIPAddressV4ToNetworkOrderUint();

        // GetBestInterface returns the index of the interface that routes to the
        // server; it matches IPv4InterfaceProperties.Index.
        var hr = PInvoke.GetBestInterface(serverIpAddress, out var bestInterfaceIndex);
        // A zero index is treated as not found, as is a nonzero result code; both fall through to
        // the scan.
        if (hr == 0 && bestInterfaceIndex != 0)
        {
            var interfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (var ni in interfaces)
            {
                if (ni.OperationalStatus != OperationalStatus.Up) continue;
                if (!ni.Supports(NetworkInterfaceComponent.IPv4)) continue;
                var props = ni.GetIPProperties();
                var ipv4 = props.GetIPv4Properties();

                // A matching interface without both an IPv4 gateway and an IPv4 address is
                // skipped, and the fallback scan runs.
                if (ipv4.Index == (int)bestInterfaceIndex)
                {
                    var gateway = props.GatewayAddresses
                        .Select(g => g.Address)
                        .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                    var localIp = props.UnicastAddresses
                        .Select(u => u.Address)
                        .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);

                    if (gateway is not null && localIp is not null)
                    {
                        return new PhysicalRoute(gateway.ToString(), bestInterfaceIndex, localIp);
                    }
                }
            }
        }

        // Fallback: scan all interfaces for an Up physical IPv4 gateway.
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up) continue;
            if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
            // Skips this client's own adapter, so the server host route never points into the
            // tunnel.
            if (ni.Name.StartsWith(AdapterName, StringComparison.OrdinalIgnoreCase)) continue;
            if (!ni.Supports(NetworkInterfaceComponent.IPv4)) continue;

            var ipp = ni.GetIPProperties();
            var gw = ipp.GatewayAddresses.Select(g => g.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            var localIpV4 = ipp.UnicastAddresses.Select(u => u.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            var props = ipp.GetIPv4Properties();

            if (gw is not null && localIpV4 is not null)
            {
                // The fallback returns the first matching interface in enumeration order, not the
                // best route to the server.
                return new PhysicalRoute(gw.ToString(), (uint)props.Index, localIpV4);
            }
        }

        throw new InvalidOperationException("No physical IPv4 gateway found — device may not have an active internet connection");
    }
}
