/*
 * Brings up an IKEv2/IPsec tunnel through an `ITunnelEngine`, then configures the adapter's
 * address, routes and DNS, informs split tunneling, and wraps the result in a connection object.
 * Callers first call `CreateState` to resolve the server, then `Create`, which starts the engine
 * and configures the network, undoing its steps in reverse if any of them throws. Once built, the
 * object turns transport messages and adapter failures into `ReconnectRequested` events.
 * `TryReconnectInPlace` waits for a physical route and attempts a MOBIKE move, or reports that a
 * rebuild is needed. `DisposeAsync` releases split tunneling, routes, engine and configurator in
 * the same order as the failure path in `Create`.
 */
using System.Net;
using TordaRen.Build.Variables;
using TordaRen.Common.Network;
using TordaRen.Service.Features.Settings;
using TordaRen.Service.Features.SplitTunneling;
using TordaRen.Service.Features.SplitTunneling.PerRoute;
using TordaRen.Service.Features.Vpn.Abstractions;
using TordaRen.Service.Features.Vpn.Network;
using TordaRen.Service.Features.Vpn.Reconnect;
using TordaRen.Service.Features.Vpn.State;
using TordaRen.Service.Infrastructure;
using TordaRen.Service.Infrastructure.Network;
using TordaRen.Tunnel;
using TordaRen.Tunnel.Abstract;
using TordaRen.Tunnel.Ipsec;
using TordaRen.Wintun;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography.X509Certificates;

namespace TordaRen.Service.Features.Vpn.Connections.Ikev2;

/// <summary>
/// The constructor is private, so instances come only from `Create`, after the tunnel is up and the
/// network is configured.
/// </summary>
internal sealed class Ikev2VpnConnection : IVpnConnection, IServerDisconnectReporting, IRecipient<TransportReconnectRequestedMessage>
{
    private const string AdapterName = "TordaRen";
    /// <summary>
    /// The same prefix length is applied at first configuration and again when the assigned address
    /// changes after an in-place reconnect.
    /// </summary>
    private const byte TunnelPrefixLength = 24;

    /// <summary>
    /// Loaded once, when the type is first used, and shared by every connection as the CA for the
    /// server.
    /// </summary>
    private static readonly X509Certificate2 VpnCaCert = LoadVpnCaCert();

    private readonly IMessenger _messenger;

    private static X509Certificate2 LoadVpnCaCert()
    {
        var asm = typeof(Ikev2VpnConnection).Assembly;
        // `Single` demands exactly one manifest resource whose name ends in "server.cer" under
        // case-sensitive ordinal matching; zero or several matches throw.
        var resourceName = asm.GetManifestResourceNames()
            .Single(n => n.EndsWith("server.cer", StringComparison.Ordinal));
        using var stream = asm.GetManifestResourceStream(resourceName)!;
        var bytes = new byte[stream.Length];
        // `ReadExactly` fills the whole buffer sized from the stream length, or throws if the
        // stream ends early.
        stream.ReadExactly(bytes);
        return new X509Certificate2(bytes);
    }

    private readonly ILogger _logger;
    private readonly ITunnelEngine _tunnelEngine;
    private readonly TunnelNetworkConfigurator _configurator;
    private readonly Ikev2ConnectionState _state;
    private readonly ITcpSessionTerminator _tcpSessions;
    private readonly PhysicalRouteTracker _routeTracker;
    private readonly IWintunAdapterManager _adapterManager;
    private readonly ISplitTunnelCoordinator _splitTunnel;
    private readonly ISplitTunnelFullTunnelRouteSync _fullTunnelRoutes;
    private readonly IInternetConnectivityChecker _connectivity;
    /// <summary>
    /// Written from the adapter manager's `Failed` event and read by `TryReconnectInPlace`; nothing
    /// resets it, so after one failure every later in-place attempt returns `RebuildRequired`.
    /// </summary>
    private volatile bool _adapterFailed;

    /// <summary>
    /// A new descriptor is built on each read, so it shows the state and configurator values as
    /// they are at that moment.
    /// </summary>
    public ConnectionDescriptor Descriptor =>
        new(_state.CityCode, _state.ServerIp, _state.PhysicalIpV4, _configurator.AdapterLuid);

    public Task EngineDied => _tunnelEngine.EngineDied;

    public Task ServerInitiatedDisconnect => _tunnelEngine.ServerInitiatedDisconnect;

    /// <summary>
    /// Guards the handler delegate and the pending reason together, so a raise and a subscribe
    /// cannot both miss the buffered request.
    /// </summary>
    private readonly Lock _reconnectGate = new();

    private EventHandler<ReconnectReason>? _reconnectRequested;
    /// <summary>
    /// Holds at most one reason raised while no handler was attached; a second raise before anyone
    /// subscribes overwrites the first.
    /// </summary>
    private ReconnectReason? _pendingRequest;

    public event EventHandler<ReconnectReason>? ReconnectRequested
    {
        // The pending reason is taken and cleared under the lock, so only the first subscriber
        // receives the replay. It is invoked after the lock is released, so the handler never runs
        // while the gate is held.
        add
        {
            ReconnectReason? pending;
            using (_reconnectGate.EnterScope())
            {
                _reconnectRequested += value;
                pending = _pendingRequest;
                _pendingRequest = null;
            }

            if (pending is { } reason)
                value?.Invoke(this, reason);
        }
        remove
        {
            using (_reconnectGate.EnterScope())
                _reconnectRequested -= value;
        }
    }

    /// <summary>
    /// Copies the delegate under the lock and calls it outside. With no subscriber the reason is
    /// parked for the next `add`. For example, an adapter failure before the owner subscribes is
    /// delivered as soon as it subscribes.
    /// </summary>
    private void RaiseReconnectRequested(ReconnectReason reason)
    {
        EventHandler<ReconnectReason>? handler;
        using (_reconnectGate.EnterScope())
        {
            handler = _reconnectRequested;
            if (handler is null)
            {
                _pendingRequest = reason;
                return;
            }
        }

        handler(this, reason);
    }

    private Ikev2VpnConnection(
        Ikev2ConnectionState state,
        TunnelNetworkConfigurator configurator,
        ITunnelEngine tunnelEngine,
        IWintunAdapterManager adapterManager,
        ITcpSessionTerminator tcpSessions,
        ISplitTunnelCoordinator splitTunnel,
        ISplitTunnelFullTunnelRouteSync fullTunnelRoutes,
        IInternetConnectivityChecker connectivity,
        ILogger logger,
        IMessenger messenger)
    {
        _messenger = messenger;
        _state = state;
        _configurator = configurator;
        _tunnelEngine = tunnelEngine;
        _adapterManager = adapterManager;
        _tcpSessions = tcpSessions;
        _splitTunnel = splitTunnel;
        _fullTunnelRoutes = fullTunnelRoutes;
        _connectivity = connectivity;
        _logger = logger;
        _routeTracker = new PhysicalRouteTracker(state, configurator, logger);
        // Registers for `TransportReconnectRequestedMessage`; `DisposeAsync` unregisters,
        // otherwise the messenger would keep delivering to a disposed connection.
        messenger.RegisterAll(this);
        _adapterManager.Failed += OnAdapterFailed;
    }

    public void Receive(TransportReconnectRequestedMessage message)
    {
        // Messages are broadcast; only those naming this connection's own engine instance are
        // handled.
        if (!ReferenceEquals(message.Engine, _tunnelEngine))
            return;

        // Socket failure and lost internet keep their own reasons; any other cause becomes
        // `TransportDead`.
        var reason = message.Cause switch
        {
            TransportReconnectCause.SocketFailed => ReconnectReason.TransportSocketFailed,
            TransportReconnectCause.InternetLost => ReconnectReason.InternetLost,
            _ => ReconnectReason.TransportDead,
        };
        RaiseReconnectRequested(reason);
    }

    private void OnAdapterFailed(object? sender, EventArgs e)
    {
        _adapterFailed = true;
        RaiseReconnectRequested(ReconnectReason.TransportDead);
    }

    /// <summary>
    /// Resolves the server domain to an address and the physical route before any tunnel exists,
    /// storing them with the credentials for `Create`.
    /// </summary>
    public static async Task<Ikev2ConnectionState> CreateState(
        string cityCode,
        string serverDomain,
        string userName,
        string password,
        ILogger logger,
        CancellationToken ct)
    {
        var endpoint = await ServerEndpointResolver.Resolve(serverDomain, logger, ct);
        return new Ikev2ConnectionState(
            cityCode,
            serverDomain,
            userName,
            password,
            endpoint.ServerIp,
            endpoint.PhysicalRoute);
    }

    public static async Task<Ikev2VpnConnection> Create(
        Ikev2ConnectionState state,
        ITunnelEngine tunnelEngine,
        IWintunAdapterManager adapterManager,
        IServiceSettingManager serviceSettings,
        ISplitTunnelCoordinator splitTunnelCoordinator,
        ISplitTunnelFullTunnelRouteSync fullTunnelRouteController,
        ITcpSessionTerminator tcpSessions,
        IInternetConnectivityChecker connectivity,
        ILogger<VpnConnectionService> logger,
        IMessenger messenger,
        CancellationToken ct)
    {
        // Both the host name and the pre-resolved IP go to the engine, with the username as local
        // identity and the embedded CA certificate.
        var config = new IpsecTunnelConfiguration
        {
            ServerHost = state.ServerDomain,
            ServerResolvedIp = state.ServerIp,
            AdapterName = AdapterName,
            EapPassword = state.Password,
            LocalIdentity = state.UserName,
            CaCertificate = VpnCaCert,
        };

        // Started outside the try block, so if it throws there is nothing yet for the rollback
        // below to undo.
        await tunnelEngine.StartAsync(config, ct);

        // Stays null until constructed, so the rollback disposes a configurator only if one was
        // created.
        TunnelNetworkConfigurator? configurator = null;
        try
        {
            logger.LogInformation(
                "Network parameters: IP={Ip}/{Prefix} DNS={Dns} (source: {Src})",
                tunnelEngine.AssignedIp,
                TunnelPrefixLength,
                string.IsNullOrEmpty(tunnelEngine.DnsServer) ? "(none)" : tunnelEngine.DnsServer,
                "server CFG_REPLY");

            configurator = new TunnelNetworkConfigurator(logger);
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

            // Awaited before `CompleteTunnelRouting`; this ordering is kept on purpose.
            await splitTunnelCoordinator.PreResolveBeforeFullTunnel(ct);

            // Whether full-tunnel routes are installed depends on the split-tunneling enabled flag
            // and mode, passed through `SplitTunnelPolicy`.
            var fullTunnelRoutes = SplitTunnelPolicy.RequiresFullTunnelRoutes(
                serviceSettings.SplitTunnelingEnabled,
                serviceSettings.SplitTunnelingMode);
            configurator.CompleteTunnelRouting(tunnelEngine.DnsServer, fullTunnelRoutes);

            var networkContext = new SplitTunnelNetworkContext(
                state.PhysicalRoute.Gateway,
                state.PhysicalRoute.IfIndex,
                configurator.TunnelAdapterIndex,
                state.ServerIp);
            await splitTunnelCoordinator.OnVpnConnected(networkContext, ct);
            tcpSessions.FlushTcpSessions([state.ServerIp]);

            return new Ikev2VpnConnection(
                state,
                configurator,
                tunnelEngine,
                adapterManager,
                tcpSessions,
                splitTunnelCoordinator,
                fullTunnelRouteController,
                connectivity,
                logger,
                messenger);
        }
        catch
        {
            // The rollback mirrors `DisposeAsync`: nested finally blocks make the detach, engine
            // disposal and configurator disposal run even if an earlier step throws, and the
            // original exception is rethrown.
            try
            {
                await splitTunnelCoordinator.OnVpnDisconnected();
            }
            finally
            {
                fullTunnelRouteController.DetachConfigurator();
                try
                {
                    await tunnelEngine.DisposeAsync();
                }
                finally
                {
                    configurator?.Dispose();
                }
            }

            throw;
        }
    }

    public async Task<ReconnectOutcome> TryReconnectInPlace(ReconnectReason reason, bool force, CancellationToken ct)
    {
        // A failed adapter cannot be reused in place, so the caller must rebuild.
        if (_adapterFailed)
            return ReconnectOutcome.RebuildRequired;

        try
        {
            // A null result skips the unchanged-IP check and goes straight to the MOBIKE attempt.
            var settled = await _routeTracker.WaitForPhysicalRoute(ct);
            // For example, if the settled route has the same local IP,
            // `UpdatePhysicalRouteIfChanged` returns false, and without `force` this returns
            // `Settled` without touching the tunnel. A changed IP or `force` continues.
            if (settled is { } route
                && !_routeTracker.UpdatePhysicalRouteIfChanged(route)
                && !force)
            {
                _logger.LogInformation(
                    "Network change ignored — physical IP unchanged ({Ip})", route.LocalIp);
                return ReconnectOutcome.Settled;
            }

            var mobikeLocalIp = ResolveMobikeLocalIp(reason, settled);
            var connected = await _tunnelEngine.TryMobikeReconnectAsync(mobikeLocalIp, ct, true);
            if (!connected)
                return ReconnectOutcome.RebuildRequired;

            var assignedIp = _tunnelEngine.AssignedIp;
            // The adapter address is rewritten only when the engine reports a non-empty address
            // different from the configured one.
            if (!string.IsNullOrEmpty(assignedIp) && assignedIp != _configurator.AssignedIp)
                _configurator.UpdateAssignedIp(assignedIp, TunnelPrefixLength);

            _configurator.RefreshDns();
            _tcpSessions.FlushTcpSessions([_state.ServerIp]);
            _logger.LogInformation("VPN reconnected in place ({Reason})", reason);
            return ReconnectOutcome.Settled;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "In-place reconnect failed ({Reason}) — rebuilding instead", reason);
            return ReconnectOutcome.RebuildRequired;
        }
    }

    public Task WaitUntilCarriesTraffic(CancellationToken ct) =>
        _connectivity.WaitForNetworkAsync(ct);

    /// <summary>
    /// With `NetworkChanged` and a route, the result is that route's `LocalIp`. With
    /// `TransportSocketFailed`, or `TransportDead` from the adapter path, it is null whatever the
    /// route.
    /// </summary>
    internal static IPAddress? ResolveMobikeLocalIp(
        ReconnectReason reason,
        PhysicalRoute? route)
    {
        // The pattern reads (NetworkChanged or FallbackTick or InternetLost) && route is { }, so
        // any of these reasons without a physical route gives null.
        return reason is ReconnectReason.NetworkChanged
            or ReconnectReason.FallbackTick
            or ReconnectReason.InternetLost &&
            route is { } physical
            ? physical.LocalIp
            : null;
    }

    /// <summary>
    /// Does no teardown of its own; it only flushes TCP sessions for the server address, and the
    /// actual release happens in `DisposeAsync`.
    /// </summary>
    public Task PrepareForFinalTeardown()
    {
        _tcpSessions.FlushTcpSessions([_state.ServerIp]);
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        // Unsubscribing first stops new reconnect requests from arriving while the tunnel is being
        // torn down.
        _messenger.UnregisterAll(this);
        _adapterManager.Failed -= OnAdapterFailed;
        try
        {
            // Nested finally blocks ensure routes are detached, the engine is disposed and the
            // configurator is disposed even if an earlier step throws.
            await _splitTunnel.OnVpnDisconnected();
        }
        finally
        {
            _fullTunnelRoutes.DetachConfigurator();
            try
            {
                await _tunnelEngine.DisposeAsync();
            }
            finally
            {
                _configurator.Dispose();
            }
        }
    }
}
