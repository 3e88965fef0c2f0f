using System.Collections.Immutable;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Autofac;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.Extensions.DependencyInjection;
using TordaRen.Backend.Stub;
using TordaRen.Common.FileSystem;
using TordaRen.Common.Network;
using TordaRen.Contract.Entities.Authentication;
using TordaRen.Contract.Entities.Connection;
using TordaRen.Core.Interfaces.Authentication;
using TordaRen.Core.Interfaces.Configuration;
using TordaRen.Core.Interfaces.Diagnostics;
using TordaRen.Core.Interfaces.Http;
using TordaRen.Core.Interfaces.Resiliency;
using TordaRen.Core.Interfaces.Settings;
using TordaRen.Core.Interfaces.State;
using TordaRen.Core.Interfaces.Update;
using TordaRen.Core.Interfaces.VPN;
using TordaRen.Core.Settings.Json;
using TordaRen.Infrastructure.Constants;
using TordaRen.Infrastructure.Grpc;
using TordaRen.Infrastructure.Http.DataCenter;
using TordaRen.Infrastructure.Ioc;
using TordaRen.Infrastructure.Services.Configuration;
using TordaRen.Infrastructure.Services.Update;
using TordaRen.Infrastructure.Services.VPN;
using TordaRen.Infrastructure.Services.VPN.Behaviors;
using TordaRen.Infrastructure.WebSockets;
using TordaRen.Contract.Messages;
using TordaRen.Core.Interfaces.Connections;
using TordaRen.Lifecycle.Events;
using TordaRen.Rpc.Contract.Entities.Connection;
using TordaRen.Rpc.Contract.Enums;
using TordaRen.Rpc.Contract.Pipes.Exceptions;
using TordaRen.Rpc.Contracts;
using TordaRen.Contract.Request.Report;
using Xunit;

namespace TordaRen.Tests.Infrastructure;

/// <summary>
/// The stub backend on the ports app.appsettings.json names, with a short access-token lifetime.
/// </summary>
public sealed class BackendFixture : IAsyncLifetime
{
    public const string Email = "tester@tordaren.test";
    public const string Password = "Portal-Test-Passw0rd";

    public WebApplication App { get; private set; } = null!;
    public BackendState State => App.Services.GetRequiredService<BackendState>();
    public string[] Gateways => StubBackend.Gateways(App.Services.GetRequiredService<IServer>());
    public string UpdateFile { get; } = Path.Combine(Path.GetTempPath(), $"TordaRenVPN-Setup-{Guid.NewGuid():N}.exe");

    public async Task InitializeAsync()
    {
        await File.WriteAllBytesAsync(UpdateFile, RandomNumberGenerator.GetBytes(300_000));
        App = StubBackend.Create([], o =>
        {
            o.Host = "127.0.0.1";
            o.HttpsPorts = [5443, 5444];
            o.HttpPort = 5080;
            o.AccessTokenLifetime = TimeSpan.FromSeconds(3);
            o.Users = [new() { Email = Email, Password = Password }];
            o.Cities =
            [
                new() { Country = "Germany", CountryCode = "DEU", Alpha2 = "DE", City = "Berlin", Code = "de-ber" },
                new() { Country = "United States", CountryCode = "USA", Alpha2 = "US", City = "New York", Code = "us-nyc" },
            ];
            o.Tunnel = new() { UserName = "tunnel-user", Password = "tunnel-pass", Servers = [new() { Ip = "127.0.0.1", Domain = "vpn.tordaren.test" }] };
            o.Update = new() { Version = "99.0.0", MinSupportedVersion = "1.0", FilePath = UpdateFile };
        });
        await App.StartAsync();
        // This machine has no internet access: the connectivity probes ask the stub instead.
        InternetConnectivityChecker.HttpProbes = [new("http://localhost:5080/generate_204")];
    }

    public async Task DisposeAsync()
    {
        await App.DisposeAsync();
        File.Delete(UpdateFile);
    }

    /// <summary>
    /// In place of the portal page: signs in and hands back the exchange code of the app link.
    /// </summary>
    public async Task<string> SignInOnPortal()
    {
        using var client = new HttpClient(TrustingHandler());
        var response = await client.PostAsJsonAsync($"https://{Gateways[0]}/portal/sign-in", new { email = Email, password = Password });
        var link = (string)(await response.Content.ReadFromJsonAsync<JsonObject>())!["link"]!;
        return link[(link.IndexOf('=') + 1)..];
    }

    /// <summary>
    /// Trusts the certificate the running stub made at start; the app trusts the real backend's
    /// through the system store.
    /// </summary>
    public HttpMessageHandler TrustingHandler() => new HttpClientHandler
    {
        ServerCertificateCustomValidationCallback = (_, c, _, _) =>
            c!.Thumbprint == App.Services.GetRequiredService<System.Security.Cryptography.X509Certificates.X509Certificate2>().Thumbprint
    };

    /// <summary>
    /// A stopped server can't start again: a new one, with a new state, takes its place.
    /// </summary>
    public async Task Restart()
    {
        await App.DisposeAsync();
        await InitializeAsync();
    }
}

public sealed class AppServicesTests(BackendFixture backend) : IClassFixture<BackendFixture>
{
    private sealed class MemoryAuthInfoStorage : IUserAuthInfoStorage
    {
        private Token? _token;
        public Token GetAuthToken() => _token!;
        public Task SetAuthTokenAsync(Token token) { _token = token; return Task.CompletedTask; }
        public void DropAuthToken() => _token = null;
    }

    private sealed record Harness(IContainer Container, Fake<IRpcContractController> Rpc, Fake<IUserStateService> UserState) : IAsyncDisposable
    {
        public T Get<T>() where T : notnull => Container.Resolve<T>();
        public ValueTask DisposeAsync() => Container.DisposeAsync();
    }

    /// <summary>
    /// ContainerBuild as App joins it, with the registrations App's own modules add for these
    /// classes. The test supplies what needs Windows or the service: the DPAPI token storage, the
    /// service's RPC controller and health check, and trust in the stub's certificate; and the
    /// app's own pieces these classes take (startup commands, paths, user and session state).
    /// </summary>
    private async Task<Harness> Build(string? settingsFile = null)
    {
        var appConfig = ReadAppConfiguration();
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<IAppConfiguration>(appConfig);
        services.ConfigureHttpClientDefaults(b => b.ConfigurePrimaryHttpMessageHandler(backend.TrustingHandler));

        var builder = new ContainerBuilder();
        builder.RegisterInstance<IMessenger>(new StrongReferenceMessenger());
        ContainerBuild.RegisterServices(builder, services);

        builder.RegisterType<VpnServerProvider>().AsImplementedInterfaces().SingleInstance();
        builder.RegisterType<VpnConnectionStateService>().AsSelf().AsImplementedInterfaces().SingleInstance();
        builder.RegisterType<TordaRen.Infrastructure.Services.VPN.Handler.VpnConnectionDisconnectHandler>().AsImplementedInterfaces().SingleInstance();
        builder.RegisterType<TordaRen.Infrastructure.Services.VPN.Handler.VpnConnectionCancelHandler>().AsImplementedInterfaces().SingleInstance();
        builder.RegisterType<VpnFaultStateBehavior>().AsSelf();
        builder.RegisterType<VpnServerGatewayFailoverBehavior>().AsSelf();
        builder.RegisterType<AsaEndpointWalker>().AsSelf();
        builder.RegisterType<VpnAsaFailoverBehavior>().AsSelf();
        builder.Register(c =>
        {
            var pipeline = new VpnConnectionPipeline(c.Resolve<IErrorLogReporter>(), c.Resolve<IVpnPhaseContext>(),
                c.Resolve<Microsoft.Extensions.Logging.ILogger<VpnConnectionPipeline>>());
            pipeline.Use(c.Resolve<VpnFaultStateBehavior>());
            pipeline.Use(c.Resolve<VpnServerGatewayFailoverBehavior>());
            pipeline.Use(c.Resolve<VpnAsaFailoverBehavior>());
            return pipeline;
        }).AsSelf().AsImplementedInterfaces().SingleInstance();
        builder.RegisterType<VpnConnectionManager>().AsImplementedInterfaces().SingleInstance();
        builder.RegisterType<FavoriteServersService>().AsImplementedInterfaces().SingleInstance();
        builder.RegisterType<UpdateDownloader>().AsSelf().SingleInstance();
        builder.RegisterType<UpdateManagementService>().AsImplementedInterfaces().SingleInstance();
        builder.RegisterType<FileLockService>().AsImplementedInterfaces().SingleInstance();
        builder.RegisterType<ServiceRpcRequestingExceptionHandler>().AsSelf().SingleInstance();
        builder.RegisterType<JsonFileSettingStorage>().AsImplementedInterfaces()
            .WithParameter(TypedParameter.From(settingsFile ?? Path.Combine(Path.GetTempPath(), $"tordaren-settings-{Guid.NewGuid():N}.json")))
            .SingleInstance();

        builder.RegisterType<MemoryAuthInfoStorage>().As<IUserAuthInfoStorage>().SingleInstance();
        builder.RegisterInstance(Fake<IVolatileStateHolder>.Create().Instance);
        builder.RegisterInstance(Fake<TordaRen.Common.AppPaths.IAppPathsProvider>.Create().Instance);
        var (userState, userStateFake) = Fake<IUserStateService>.Create();
        builder.RegisterInstance(userState);
        builder.RegisterInstance(Fake<TordaRen.Core.Interfaces.Application.IStartupCommandHandler>.Create().Instance);
        var (health, healthFake) = Fake<IServiceHealthChecker>.Create();
        healthFake.Set(nameof(IServiceHealthChecker.IsServiceReady), true);
        builder.RegisterInstance(health);
        var (rpc, rpcFake) = Fake<IRpcContractController>.Create();
        builder.RegisterInstance(rpc);
        var container = builder.Build();
        await container.Resolve<ISettingsStorage>().LoadSettings();
        return new Harness(container, rpcFake, userStateFake);
    }

    private static AppConfiguration ReadAppConfiguration()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir!.FullName, "TordaRen.App", "app.appsettings.json")))
            dir = dir.Parent;
        var options = new JsonSerializerOptions();
        options.Converters.Add(new JsonStringEnumConverter());
        using var stream = File.OpenRead(Path.Combine(dir.FullName, "TordaRen.App", "app.appsettings.json"));
        return JsonSerializer.Deserialize<AppConfiguration>(stream, options)!;
    }

    private static async Task SignIn(Harness app, BackendFixture backend)
        => await app.Get<IUserAuthenticator>().AuthenticateAsync(await backend.SignInOnPortal());

    [Fact]
    public async Task Every_service_the_app_container_registers_resolves()
    {
        await using var app = await Build();
        var failures = app.Container.ComponentRegistry.Registrations
            .SelectMany(r => r.Services.OfType<Autofac.Core.IServiceWithType>())
            .Select(s => s.ServiceType)
            // The named-pipe handshake and hosting need Windows (pipe ACLs, DPAPI); tests/Rpc covers them.
            .Where(t => !t.ContainsGenericParameters && !t.FullName!.StartsWith("TordaRen.Rpc.", StringComparison.Ordinal))
            .Select(t => { try { app.Container.Resolve(t); return null; } catch (Exception e) { return $"{t}: {e.InnerException?.Message ?? e.Message}"; } })
            .OfType<string>()
            .ToList();
        Assert.True(failures.Count == 0, string.Join("\n", failures));
    }

    [Fact]
    public async Task Sign_in_exchanges_the_code_for_tokens_and_a_401_refreshes_once_and_repeats_the_call()
    {
        await using var app = await Build();
        await SignIn(app, backend);

        var storage = app.Get<IUserAuthInfoStorage>();
        var signedIn = storage.GetAuthToken();
        Assert.True(app.Get<IUserAuthenticator>().IsAuthenticated);
        Assert.Equal(BackendFixture.Email, app.Get<IVolatileStateHolder>().Email);

        // The access token outlives its 3 s; the next call gets 401, refreshes and is repeated.
        await Task.Delay(TimeSpan.FromSeconds(3.5));
        var state = await app.Get<IWebApiService>().GetUserState();

        Assert.False(state.HasActiveSubscription);
        var refreshed = storage.GetAuthToken();
        Assert.NotEqual(signedIn.RefreshToken, refreshed.RefreshToken);
        Assert.NotEqual(signedIn.AccessToken, refreshed.AccessToken);
        // The spent refresh token no longer works: the refresh happened at the backend.
        Assert.Null(backend.State.Refresh(signedIn.RefreshToken));
    }

    [Fact]
    public async Task The_check_ip_popup_reports_which_site_was_opened_with_the_address_and_gateway()
    {
        await using var app = await Build();
        await SignIn(app, backend);
        var request = new CheckIpRequest { CurrentGateway = "de-ber", CurrentIp = "203.0.113.7" };

        await app.Get<IWebApiService>().SendIpLocationReport(request);
        await app.Get<IWebApiService>().SendCloudflareReport(request);

        var reports = backend.State.Reports.Where(r => r["kind"].StartsWith("check-ip:")).ToList();
        Assert.Equal(["check-ip:ip-location", "check-ip:cloudflare"], reports.Select(r => r["kind"]));
        Assert.All(reports, r => Assert.Equal(("203.0.113.7", "de-ber", BackendFixture.Email), (r["current_ip"], r["current_gateway"], r["email"])));
    }

    [Fact]
    public async Task The_push_channel_signs_in_with_the_access_token_and_a_payment_refreshes_the_user_state()
    {
        await using var app = await Build();
        var network = app.Get<INetworkConnectionStatusService>();
        await ((IAfterInit)network).OnAfterInit();
        for (var i = 0; i < 50 && !network.HasInternetAccess; i++)
            await Task.Delay(100);

        await SignIn(app, backend);
        var channel = app.Get<IEnumerable<IRecipient<UserAuthStateChangedMessage>>>().OfType<WebSocketConnectionService>().Single();
        channel.Receive(new NetworkConnectionStatusChangedMessage(true));
        channel.Receive(new UserAuthStateChangedMessage(true));
        try
        {
            // The backend pushes to the account's open channels; it is asked again until the app's is open.
            for (var i = 0; i < 40 && !app.UserState.Calls.Any(); i++)
            {
                await backend.State.SetSubscription(BackendFixture.Email, DateTime.UtcNow.AddDays(30));
                await Task.Delay(250);
            }

            Assert.Contains(app.UserState.Calls, c => c.Name == nameof(IUserStateService.UpdateStateAsync) && (bool)c.Args[0]! );
        }
        finally
        {
            channel.Receive(new UserAuthStateChangedMessage(false));
            await backend.State.SetSubscription(BackendFixture.Email, null);
        }
    }

    [Fact]
    public async Task The_backend_servers_are_available_only_while_a_gateway_answers()
    {
        await using var app = await Build();
        var availability = app.Get<TordaRen.Core.Interfaces.Network.IBackendServersAvailabilityService>();

        await backend.App.StopAsync();
        try
        {
            Assert.False(await availability.AreBackendServersAvailableAsync());
        }
        finally
        {
            await backend.Restart();
        }

        Assert.True(await availability.AreBackendServersAvailableAsync());
    }

    [Fact]
    public async Task The_server_list_loads_from_the_backend_and_sorts_by_geography()
    {
        await using var app = await Build();
        await ((IAfterInit)app.Get<IVpnServerProvider>()).OnAfterInit();

        var provider = app.Get<IVpnServerProvider>();
        Assert.Equal(2, provider.AllServers.Count);
        Assert.Equal(["us-nyc", "de-ber"], provider.SortedByLocationPublicServers.Select(s => s.CityCode));
        Assert.Equal(backend.Gateways, provider.AllServers[0].ApiGateways);
    }

    [Fact]
    public async Task A_connect_gets_credentials_from_the_backend_hands_them_to_the_service_and_skips_an_unavailable_gateway()
    {
        await using var app = await Build();
        await backend.State.SetSubscription(BackendFixture.Email, DateTime.UtcNow.AddDays(30));
        await SignIn(app, backend);
        await app.Get<IDataCenterService>().ReloadAvailableGatewaysAsync();
        await ((IAfterInit)app.Get<IVpnServerProvider>()).OnAfterInit();
        backend.State.UnavailableGateways[backend.Gateways[0]] = true;

        var pipeline = app.Get<VpnConnectionPipeline>();
        try
        {
            var context = new VpnConnectionContext(new ConnectParameters.City("de-ber"));
            var result = await pipeline.Execute(context);

            Assert.IsType<VpnConnectPipelineResult.SuccessVpnConnectPipelineResult>(result);
            Assert.Equal(backend.Gateways[1], context.ActiveServerGateway);
            var connect = Assert.Single(app.Rpc.Calls, c => c.Name == nameof(IRpcContractController.Connect));
            var request = (ConnectionRequest<VpnCredentials>)connect.Args[0]!;
            Assert.Equal("de-ber", request.CityCode);
            Assert.Equal(("tunnel-user", "tunnel-pass", "127.0.0.1"),
                (request.Credentials.UserName, request.Credentials.Password, request.Credentials.Servers.Single().Ip));
        }
        finally
        {
            backend.State.UnavailableGateways.Clear();
            await backend.State.SetSubscription(BackendFixture.Email, null);
        }
    }

    [Fact]
    public async Task A_connect_after_a_refused_one_can_be_cancelled_while_the_service_is_connecting()
    {
        await using var app = await Build();
        await backend.State.SetSubscription(BackendFixture.Email, DateTime.UtcNow.AddDays(30));
        await SignIn(app, backend);
        await ((IAfterInit)app.Get<IVpnServerProvider>()).OnAfterInit();
        var manager = app.Get<IVpnConnectionManager>();
        var state = app.Get<IVpnConnectionStateService>();
        var connectName = nameof(IRpcContractController.Connect);
        try
        {
            // The service refuses the only endpoint: the app tears down and ends Disconnected, with no server.
            app.Rpc.Answer = (name, _) => name == connectName ? Task.FromResult(false) : null;
            await manager.Connect(new ConnectParameters.City("de-ber"));
            Assert.Equal(VpnConnectionStatus.Disconnected, state.VpnStatus);

            // The next connect stays in the service until it is cancelled.
            app.Rpc.Answer = (name, args) => name == connectName ? Task.Delay(Timeout.Infinite, (CancellationToken)args[1]!).ContinueWith(_ => false, TaskContinuationOptions.OnlyOnRanToCompletion) : null;
            var connecting = manager.Connect(new ConnectParameters.City("de-ber"));
            for (var i = 0; i < 100 && app.Rpc.Calls.Count(c => c.Name == connectName) < 2; i++)
                await Task.Delay(50);
            app.Get<VpnLifecycleNotificationsRpc>().NotifyConnectionStateChanged(new VpnConnectionState("de-ber", VpnConnectionStatus.Connecting));
            var disconnects = app.Rpc.Calls.Count(c => c.Name == nameof(IRpcContractController.Disconnect));

            // The cancel returns once the connect has stopped and the service was asked to disconnect.
            await app.Get<TordaRen.Core.Interfaces.VPN.Handlers.IVpnConnectionCancelHandler>().Cancel();

            Assert.Equal(disconnects + 1, app.Rpc.Calls.Count(c => c.Name == nameof(IRpcContractController.Disconnect)));
            Assert.Equal(VpnConnectionStatus.Disconnected, state.VpnStatus);
            await connecting;
        }
        finally
        {
            await backend.State.SetSubscription(BackendFixture.Email, null);
        }
    }

    [Fact]
    public async Task Favourite_servers_are_toggled_and_read_back_by_a_new_settings_load()
    {
        var settingsFile = Path.Combine(Path.GetTempPath(), $"tordaren-settings-{Guid.NewGuid():N}.json");
        try
        {
            await using (var app = await Build(settingsFile))
            {
                var favorites = app.Get<IFavoriteServersService>();
                favorites.ToggleServerFavoriteStatus("de-ber");
                favorites.ToggleServerFavoriteStatus("de-ber");
                favorites.ToggleServerFavoriteStatus("us-nyc");
                Assert.False(favorites.IsServerFavorite("de-ber"));
                for (var i = 0; i < 100 && !(await File.ReadAllTextAsync(settingsFile)).Contains("us-nyc"); i++)
                    await Task.Delay(50);
            }

            await using var reloaded = await Build(settingsFile);
            Assert.Equal<string>(["us-nyc"], reloaded.Get<IAppSettings>().FavoriteServers);
        }
        finally
        {
            File.Delete(settingsFile);
        }
    }

    [Fact]
    public async Task Split_tunnelling_apps_and_entries_reach_the_service_and_are_stored()
    {
        await using var app = await Build();
        var settings = app.Get<ISynchronizedSettingsManager>();
        var appSettings = app.Get<IAppSettings>();

        await settings.TrySetSplitTunnelApps([@"C:\Program Files\Browser\browser.exe"]);
        Assert.True(await settings.TrySetSplitTunnelingIps(["example.com", "10.0.0.0/8"]));

        Assert.Equal<string>([@"C:\Program Files\Browser\browser.exe"], (ImmutableArray<string>)app.Rpc.Calls.Single(c => c.Name == nameof(IRpcContractController.SetSplitTunnelingApps)).Args[0]!);
        Assert.Equal<string>(["example.com", "10.0.0.0/8"], (ImmutableArray<string>)app.Rpc.Calls.Single(c => c.Name == nameof(IRpcContractController.SetSplitTunnelingIps)).Args[0]!);
        Assert.Equal<string>([@"C:\Program Files\Browser\browser.exe"], appSettings.SplitTunnelApps);
        Assert.Equal<string>(["example.com", "10.0.0.0/8"], appSettings.SplitTunnelingIps);
    }

    [Fact]
    public async Task Contact_us_reports_reach_the_backend_and_a_deleted_account_can_no_longer_sign_in()
    {
        // Today's app log, as the app's daily file sink names it.
        var log = Path.Combine(Directory.CreateDirectory(TordaRen.Common.Constants.ApplicationPaths.LogsDirectoryPath).FullName, $"app-{DateTime.Today:yyyyMMdd}.log");
        var ownLog = !File.Exists(log);
        if (ownLog)
            await File.WriteAllTextAsync(log, "2026-01-01 00:00:00 [INF] Application is starting...\n");
        await using var app = await Build();
        await SignIn(app, backend);
        var web = app.Get<IWebApiService>();
        try
        {
            using (var logCopy = await app.Get<TordaRen.Core.Interfaces.Logger.ILogFileService>().GetTodayLogsCopy())
            {
                await web.SendBugReport(new BugReportRequest
                {
                    Email = BackendFixture.Email, Type = "can_not_connect", Message = "It hangs", ErrorMessage = "timeout",
                    Country = "Germany", InternetProvider = "ISP", LogFile = new AttachedTextFileInfo("logFile", "logFile.txt", logCopy!),
                });
            }
            await web.SuggestFeature(new SuggestFeatureRequest { Email = BackendFixture.Email, Message = "Dark map" }, sendAnonymously: false);
            await web.DeleteAccount();

            var issue = backend.State.Reports.Single(r => r["kind"] == "issue");
            Assert.Equal((BackendFixture.Email, "can_not_connect", "It hangs", "timeout", "Germany", "ISP"),
                (issue["email"], issue["type"], issue["message"], issue["errormessage"], issue["country"], issue["internetprovider"]));
            Assert.Equal($"logFile.txt ({new FileInfo(log).Length} bytes)", issue["files"]);
            var feature = backend.State.Reports.Single(r => r["kind"] == "feature");
            Assert.Equal((BackendFixture.Email, "Dark map"), (feature["email"], feature["message"]));
            Assert.Null(backend.State.SignIn(BackendFixture.Email, BackendFixture.Password));
        }
        finally
        {
            if (ownLog)
                File.Delete(log);
            // The account is gone: a fresh backend for the other tests.
            await backend.Restart();
        }
    }

    [Fact]
    public async Task An_update_is_found_downloaded_and_kept_only_when_its_SHA512_matches()
    {
        await using var app = await Build();
        var updates = app.Get<IUpdateManagementService>();
        var original = await File.ReadAllBytesAsync(backend.UpdateFile);
        try
        {
            // The file changes between the manifest and the download: the checksum check drops it.
            await updates.CheckForUpdateAsync();
            await File.WriteAllBytesAsync(backend.UpdateFile, RandomNumberGenerator.GetBytes(1000));
            await updates.DownloadAvailableUpdateAsync();
            Assert.Null(updates.LatestUpdateInstallerPath);

            await File.WriteAllBytesAsync(backend.UpdateFile, original);
            await updates.CheckForUpdateAsync();
            await updates.DownloadAvailableUpdateAsync();

            Assert.NotNull(updates.LatestUpdateInstallerPath);
            Assert.Equal(Convert.ToHexStringLower(SHA512.HashData(original)), updates.LatestUpdateInstallerChecksum, ignoreCase: true);
            await using var downloaded = new FileStream(updates.LatestUpdateInstallerPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            Assert.Equal(original.Length, downloaded.Length);
        }
        finally
        {
            updates.CancelDownload();
        }
    }

    [Fact]
    public async Task A_setting_held_by_the_service_is_saved_only_after_the_service_accepted_it()
    {
        await using var app = await Build();
        var settings = app.Get<ISynchronizedSettingsManager>();
        var appSettings = app.Get<IAppSettings>();

        app.Rpc.Failure = name => name == nameof(IRpcContractController.SetKillSwitchEnabled) ? new ServiceUnresponsiveException("down") : null;
        await settings.ToggleKillSwitchSetting();
        Assert.False(appSettings.KillSwitchEnabled);

        app.Rpc.Failure = _ => null;
        await settings.ToggleKillSwitchSetting();
        Assert.True(appSettings.KillSwitchEnabled);
        // The refused change is asked for again, since the stored value never moved.
        Assert.Equal([true, true], app.Rpc.Calls.Where(c => c.Name == nameof(IRpcContractController.SetKillSwitchEnabled)).Select(c => (bool)c.Args[0]!));
    }

    [Fact]
    public async Task A_resume_without_a_live_context_reconnects_to_the_city_of_the_latest_pause()
    {
        var (manager, managerFake) = Fake<IVpnConnectionManager>.Create();
        var (state, stateFake) = Fake<IVpnConnectionStateService>.Create();
        stateFake.Set(nameof(IVpnConnectionStateService.VpnStatus), VpnConnectionStatus.Paused);
        var pause = new TordaRen.Infrastructure.Services.Connections.PauseConnectionService(manager, state,
            Fake<IRpcContractController>.Create().Instance,
            Microsoft.Extensions.Logging.Abstractions.NullLogger<TordaRen.Infrastructure.Services.Connections.PauseConnectionService>.Instance);
        void Status(VpnConnectionStatus status, string city) => pause.Receive(new VpnConnectionChangedMessage
        {
            Status = status,
            ConnectionCountry = new() { Country = city, CountryCode = city, City = city, CityCode = city },
        });

        // Paused in one city, disconnected, then connected elsewhere and paused again.
        Status(VpnConnectionStatus.Paused, "de-ber");
        Status(VpnConnectionStatus.Disconnected, "de-ber");
        Status(VpnConnectionStatus.Connecting, "us-nyc");
        Status(VpnConnectionStatus.Paused, "us-nyc");
        await pause.ResumeConnection();

        var connect = Assert.Single(managerFake.Calls, c => c.Name == nameof(IVpnConnectionManager.Connect));
        Assert.Equal(new ConnectParameters.City("us-nyc"), ((VpnConnectionContext)connect.Args[0]!).ConnectParameters);
    }
}
