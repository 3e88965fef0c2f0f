using System.Collections.Immutable;
using System.Net;
using Autofac;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging.Abstractions;
using TordaRen.Common.AppPaths;
using TordaRen.Common.Enums;
using TordaRen.Common.Network;
using TordaRen.Common.PowerEvents;
using TordaRen.Core.Diagnostics;
using TordaRen.Core.Settings.Json;
using TordaRen.Lifecycle.Events;
using TordaRen.Rpc.Contract.Entities.Connection;
using TordaRen.Rpc.Contract.Enums;
using TordaRen.Service.Core.Configuration;
using TordaRen.Service.Features.KillSwitch;
using TordaRen.Service.Features.Settings;
using TordaRen.Service.Features.SplitTunneling.PerRoute;
using TordaRen.Service.Features.Vpn;
using TordaRen.Service.Features.Vpn.Abstractions;
using TordaRen.Service.Features.Vpn.Reconnect;
using TordaRen.Service.Features.Vpn.SharedEvents;
using TordaRen.Service.Infrastructure;
using TordaRen.Service.NetworkFiltering.Configuration;
using TordaRen.Service.NetworkFiltering.Engine;
using TordaRen.Service.NetworkFiltering.Models;
using TordaRen.Service.NetworkFiltering.Models.Filters;
using TordaRen.Service.NetworkFiltering.Protection;
using TordaRen.Service.Rpc;
using TordaRen.Stubs.WindowsHost;
using Xunit;

namespace TordaRen.Tests.Service;

public class ServiceTests
{
    [Fact]
    public async Task The_container_the_start_builds_resolves_the_rpc_controller_and_every_lifecycle_handler()
    {
        var options = new ServiceOptions { Sentry = new SentryInitializationOptions { Dsn = "" } };
        var services = ServiceLoggingConfigurator.CreateConfiguration(options);
        services.AddWindowsHostStandIns();

        await using var container = ServiceContainerBuilder.Build(services, options);

        Assert.NotNull(container.Resolve<RpcContractController>());
        var handlers = container.Resolve<IEnumerable<IAfterInit>>().Select(h => h.GetType().Name)
            .Concat(container.Resolve<IEnumerable<IAfterStartup>>().Select(h => h.GetType().Name))
            .Concat(container.Resolve<IEnumerable<IBeforeShutdown>>().Select(h => h.GetType().Name))
            .ToHashSet();
        Assert.Superset(new HashSet<string>
        {
            "Firewall", "WintunAdapterManager", "KillSwitchService", "CalloutDriverMonitor", "SplitTunnelingService", "VpnConnectionService"
        }, handlers);
    }

    [Fact]
    public async Task A_connect_with_no_usable_server_leaves_connecting_for_disconnected()
    {
        var options = new ServiceOptions { Sentry = new SentryInitializationOptions { Dsn = "" } };
        var services = ServiceLoggingConfigurator.CreateConfiguration(options);
        services.AddWindowsHostStandIns();
        await using var container = ServiceContainerBuilder.Build(services, options);
        // A messenger of the test's own: the container's is shared by every container in the process.
        var messenger = new WeakReferenceMessenger();
        var statuses = new System.Collections.Concurrent.ConcurrentQueue<VpnConnectionStatus>();
        messenger.Register<System.Collections.Concurrent.ConcurrentQueue<VpnConnectionStatus>, ConnectionStateChangedMessage>(
            statuses, static (q, m) => q.Enqueue(m.Status));

        var service = new VpnConnectionService(messenger, container.Resolve<ISystemPowerMonitor>(),
            container.Resolve<IIkev2VpnConnectionFactory>(), container.Resolve<IInternetConnectivityChecker>(),
            NullLogger<VpnConnectionService>.Instance);

        var connected = await service.Connect(new ConnectionRequest<VpnCredentials>
        {
            CityCode = "de-fra",
            Credentials = new VpnCredentials { UserName = "user", Password = "pass", Servers = [] }
        }, CancellationToken.None);

        // Connecting blocks the internet until the next status, so a failed connect must publish one.
        Assert.False(connected);
        for (var i = 0; i < 50 && !statuses.Contains(VpnConnectionStatus.Disconnected); i++)
            await Task.Delay(100);
        Assert.Contains(VpnConnectionStatus.Connecting, statuses);
        Assert.Contains(VpnConnectionStatus.Disconnected, statuses);
    }

    private sealed class RecordingFilterEngine : IFilterEngine
    {
        public Dictionary<Guid, (Filter Filter, bool Persistent)> Filters { get; } = [];
        public List<string> Duplicates { get; } = [];
        public bool Refuses { get; set; }
        public void CreateFilter(Filter filter, bool persistent, bool throwIfAlreadyExists = true, bool permanentSublayer = false)
        {
            if (Refuses)
                throw new InvalidOperationException($"The engine refused {filter.DisplayData.Name}");
            // As the engine: a duplicate key is an error unless the caller says it is not.
            if (Filters.ContainsKey(filter.Key))
            {
                if (throwIfAlreadyExists)
                    Duplicates.Add(filter.DisplayData.Name);
                return;
            }
            Filters[filter.Key] = (filter, persistent);
        }
        public void DeleteFiltersIfExist(ReadOnlySpan<Guid> filterKeys)
        {
            foreach (var key in filterKeys)
                Filters.Remove(key);
        }
        public bool HasPermanentFilters() => Filters.Values.Any(f => f.Persistent);
        public Guid AddProviderContext(Guid contextKey, ReadOnlySpan<byte> contextData, bool persistent) => contextKey;
        public void DeleteProviderContext(Guid contextKey) { }
        public void EnsureCalloutRegistered(Guid calloutKey, Guid applicableLayerKey, DisplayData displayData) { }
    }

    private sealed class Settings : IServiceSettingManager
    {
        public bool SendCrashReports { get; set; }
        public bool KillSwitchEnabled { get; set; }
        public bool SplitTunnelingEnabled { get; set; }
        public SplitTunnelingMode SplitTunnelingMode { get; set; }
        public ImmutableArray<string> SplitTunnelingExcludedApps { get; set; } = [];
        public ImmutableArray<string> SplitTunnelingIps { get; set; } = [];
    }

    [Fact]
    public void The_kill_switch_asks_the_firewall_for_the_filters_each_state_and_setting_needs()
    {
        var engine = new RecordingFilterEngine();
        var settings = new Settings();
        var messenger = new WeakReferenceMessenger();
        var appPaths = new AppPathsProvider();
        var killSwitch = new KillSwitchService(new Firewall(engine, appPaths, NullLogger<Firewall>.Instance), settings,
            NullLogger<KillSwitchService>.Instance, messenger);
        void State(VpnConnectionStatus status, ulong luid = 0) => messenger.Send(new ConnectionStateChangedMessage
        {
            CityCode = "de-fra", ServerIpAddress = IPAddress.Parse("198.51.100.7"), Status = status, TunnelAdapterLuid = luid
        });
        bool Has(Guid key) => engine.Filters.ContainsKey(key);

        State(VpnConnectionStatus.Disconnected);
        Assert.Empty(engine.Filters);

        // Connecting blocks everything but the app and DNS, even with the kill switch off.
        State(VpnConnectionStatus.Connecting);
        Assert.True(Has(FilterIds.BlockIPV4Id));
        Assert.True(Has(FilterIds.PermitDnsUdpV4Id));
        Assert.False(Has(FilterIds.PermitServerAddressId));

        // Connected: the server and the tunnel adapter are let through, DNS only via the tunnel.
        State(VpnConnectionStatus.Connected, luid: 42);
        Assert.True(Has(FilterIds.PermitServerAddressId));
        Assert.Equal(42ul, ((PermitNetworkInterfaceFilter)engine.Filters[FilterIds.PermitVPNTunnelV4Id].Filter).GetConditions()[0].ConditionValue.Value);
        Assert.True(Has(FilterIds.BlockDnsUdpV4Id));
        Assert.False(Has(FilterIds.PermitDnsUdpV4Id));

        State(VpnConnectionStatus.Disconnected);
        Assert.Empty(engine.Filters.Keys.Where(k => k == FilterIds.BlockIPV4Id || k == FilterIds.PermitServerAddressId));

        // With the kill switch on, disconnected still blocks, and the block survives a restart.
        settings.KillSwitchEnabled = true;
        killSwitch.ApplyInternetKillSwitchSettingsChange();
        Assert.True(engine.Filters[FilterIds.BlockIPV4Id].Persistent);
        Assert.False(Has(FilterIds.PermitServerAddressId));
        Assert.Empty(engine.Duplicates);

        // A filter the engine refuses reaches the caller, which must not take the block for applied.
        engine.Refuses = true;
        Assert.Throws<InvalidOperationException>(killSwitch.ApplyInternetKillSwitchSettingsChange);
    }

    private sealed class RecordingEnforcer : ISplitTunnelRouteEnforcer
    {
        public (SplitTunnelPolicy Policy, SplitTunnelRoutePlan Plan)? Applied { get; private set; }
        public void Apply(SplitTunnelPolicy policy, SplitTunnelNetworkContext context, SplitTunnelRoutePlan plan) => Applied = (policy, plan);
        public void Clear() => Applied = null;
    }

    private sealed class RecordingFullTunnel : ISplitTunnelFullTunnelRouteSync
    {
        public bool? Injected { get; private set; }
        public void AttachConfigurator(TordaRen.Service.Infrastructure.Network.TunnelNetworkConfigurator configurator) { }
        public void DetachConfigurator() { }
        public void SetFullTunnelRoutes(bool inject) => Injected = inject;
    }

    private sealed class NoTcp : ITcpSessionTerminator
    {
        public void FlushTcpSessions(IEnumerable<IPAddress>? excludedRemoteIps = null) { }
        public void FlushTcpSessionsOwnedBy(IReadOnlyCollection<string> executablePaths) { }
    }

    [Theory]
    [InlineData(SplitTunnelingMode.ExcludeSelectedApps, true)]
    [InlineData(SplitTunnelingMode.IncludeSelectedApps, false)]
    public async Task The_route_plan_holds_the_entries_and_the_default_route_follows_the_mode(SplitTunnelingMode mode, bool fullTunnel)
    {
        var settings = new Settings
        {
            SplitTunnelingEnabled = true,
            SplitTunnelingMode = mode,
            SplitTunnelingIps = ["10.0.0.0/8", "203.0.113.9", "localhost", "not an entry", "203.0.113.9"]
        };
        var enforcer = new RecordingEnforcer();
        var fullTunnelRoutes = new RecordingFullTunnel();
        using var monitor = new SplitTunnelDomainMonitor(NullLogger<SplitTunnelDomainMonitor>.Instance);
        var coordinator = new SplitTunnelCoordinator(settings, new SplitTunnelEntryResolver(NullLogger<SplitTunnelEntryResolver>.Instance),
            enforcer, fullTunnelRoutes, monitor, new NoTcp(), NullLogger<SplitTunnelCoordinator>.Instance);

        await coordinator.OnVpnConnected(new SplitTunnelNetworkContext("192.0.2.1", 3, 7), CancellationToken.None);
        await coordinator.Refresh(CancellationToken.None);

        var (policy, plan) = enforcer.Applied!.Value;
        Assert.Equal(mode == SplitTunnelingMode.ExcludeSelectedApps, policy.IsExcludeMode);
        Assert.Equal(fullTunnel, fullTunnelRoutes.Injected);
        Assert.Equal([IPAddress.Parse("203.0.113.9"), IPAddress.Loopback], plan.HostAddresses);
        Assert.Equal("10.0.0.0/8", Assert.Single(plan.CidrRoutes).Raw);
        Assert.True(coordinator.ShouldMonitorDomains());

        await coordinator.OnVpnDisconnected();
        Assert.Null(enforcer.Applied);
    }

    [Fact]
    public async Task Reconnect_requests_in_the_debounce_window_run_once_with_the_strongest_reason_and_reset_drops_them()
    {
        var coordinator = new ReconnectCoordinator(NullLogger.Instance);
        var runs = new List<ReconnectReason>();
        Task Procedure(ReconnectReason reason, CancellationToken ct)
        {
            lock (runs) runs.Add(reason);
            return Task.CompletedTask;
        }

        coordinator.Request(ReconnectReason.NetworkChanged, Procedure, CancellationToken.None);
        coordinator.Request(ReconnectReason.TransportDead, Procedure, CancellationToken.None);
        coordinator.Request(ReconnectReason.SystemResumed, Procedure, CancellationToken.None);
        await Task.Delay(TimeSpan.FromSeconds(3));
        Assert.Equal([ReconnectReason.TransportDead], runs);

        coordinator.Request(ReconnectReason.InternetLost, Procedure, CancellationToken.None);
        coordinator.Reset();
        await Task.Delay(TimeSpan.FromSeconds(3));
        Assert.Single(runs);

        // A direct run drains at once; a reason posted while it runs is taken by that same run.
        var gate = new TaskCompletionSource();
        var direct = new List<ReconnectReason>();
        Task Slow(ReconnectReason reason, CancellationToken ct)
        {
            lock (direct) direct.Add(reason);
            return gate.Task;
        }
        var first = coordinator.RunAsync(ReconnectReason.InternetLost, Slow, CancellationToken.None);
        var second = coordinator.RunAsync(ReconnectReason.NetworkChanged, Slow, CancellationToken.None);
        gate.SetResult();
        await Task.WhenAll(first, second);
        Assert.Equal([ReconnectReason.InternetLost, ReconnectReason.NetworkChanged], direct);
    }

    [Fact]
    public async Task Service_settings_are_read_back_under_the_keys_they_were_stored_with()
    {
        var file = Path.Combine(Path.GetTempPath(), "tordaren-service-" + Guid.NewGuid().ToString("N"), "service-settings.json");
        using (var storage = new JsonFileSettingStorage(file, NullLogger<JsonFileSettingStorage>.Instance))
        {
            await storage.LoadSettings();
            var settings = new ServiceSettingManager(storage);
            settings.KillSwitchEnabled = true;
            settings.SplitTunnelingEnabled = true;
            settings.SplitTunnelingExcludedApps = [@"C:\Apps\a.exe"];
            settings.SplitTunnelingIps = ["10.0.0.0/8", "example.com"];
            for (var i = 0; i < 100 && !ReadShared(file).Contains("example.com"); i++)
                await Task.Delay(20);
        }

        using var reloaded = new JsonFileSettingStorage(file, NullLogger<JsonFileSettingStorage>.Instance);
        await reloaded.LoadSettings();
        var read = new ServiceSettingManager(reloaded);
        Assert.True(read.KillSwitchEnabled);
        Assert.True(read.SplitTunnelingEnabled);
        Assert.Equal([@"C:\Apps\a.exe"], read.SplitTunnelingExcludedApps.ToArray());
        Assert.Equal(["10.0.0.0/8", "example.com"], read.SplitTunnelingIps.ToArray());
        Assert.False(read.SendCrashReports);
        Directory.Delete(Path.GetDirectoryName(file)!, true);

        static string ReadShared(string path)
        {
            try
            {
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                return new StreamReader(stream).ReadToEnd();
            }
            catch (IOException) { return ""; }
        }
    }
}
