using Autofac;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TordaRen.Build.Variables;
using TordaRen.Core.Diagnostics;
using TordaRen.Core.Interfaces.Settings;
using TordaRen.Lifecycle.Executors;
using TordaRen.Rpc.Contract.Constants;
using TordaRen.Rpc.Hosting;
using TordaRen.Service.Core.Configuration;
using TordaRen.Service.Rpc;
using TordaRen.Stubs.WindowsHost;

namespace TordaRen.Service;

/// <summary>
/// The service's start: a Windows service under the SCM, a console host elsewhere. Its settings come from
/// service.appsettings.json beside the executable.
/// </summary>
internal static class Program
{
    public static async Task Main(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory
        });
        builder.Configuration.AddJsonFile("service.appsettings.json", optional: false);
        builder.Services.AddWindowsService(o => o.ServiceName = BuildConfig.ServiceName);
        builder.Services.AddSingleton(new ServiceOptions
        {
            Sentry = builder.Configuration.GetSection("Sentry").Get<SentryInitializationOptions>()
                     ?? new SentryInitializationOptions { Dsn = string.Empty }
        });
        builder.Services.AddHostedService<ServiceHost>();

        await builder.Build().RunAsync();
    }
}

/// <summary>
/// Builds the service container and runs its lifecycle: settings, AfterInit, the RPC pipe for the app,
/// AfterStartup; on stop BeforeShutdown, then the pipe, the logs, the container and Sentry, in that order.
/// </summary>
internal sealed class ServiceHost(ServiceOptions options) : IHostedService
{
    private IContainer? _container;
    private IDisposable? _sentry;
    private RpcHostingFleet? _fleet;
    private ILogger? _logger;

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        var services = ServiceLoggingConfigurator.CreateConfiguration(options);
        // The service's own pipe, serving the contract the app calls; built when the fleet is.
        services.AddSingleton(_ => new RpcHostingFleetSegments([
            new()
            {
                Options = new(PipeServerNames.WindowsServiceRpcPipeName),
                TargetTypes = [typeof(RpcContractController)]
            }
        ]));

        // Off Windows, stand-ins take the place of WFP and the pipe handshake (stubs/WindowsHost).
        if (!OperatingSystem.IsWindows())
            services.AddWindowsHostStandIns();

        _container = ServiceContainerBuilder.Build(services, options);
        _logger = _container.Resolve<ILogger<ServiceHost>>();
        _sentry = _container.Resolve<SentryIntegration>().Initialize(options.Sentry);

        await _container.Resolve<ISettingsStorage>().LoadSettings();

        await RunDegradable("AfterInit", () => _container.Resolve<AfterInitExecutor>().Execute());
        await RunDegradable("RPC hosting", () =>
        {
            _fleet = _container.Resolve<RpcHostingFleet>();
            return _fleet.Start(cancellationToken);
        });
        await RunDegradable("AfterStartup", () => _container.Resolve<AfterStartupExecutor>().Execute());

        _logger.LogInformation("Service start. {ServiceName} {OSVersion}", BuildConfig.ServiceName, Environment.OSVersion.VersionString);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (_container is null)
            return;

        await RunDegradable("BeforeShutdown", () => _container.Resolve<BeforeShutdownExecutor>().Execute());
        if (_fleet is not null)
            await _fleet.DisposeAsync();

        _logger?.LogInformation("Service stop.");
        await Serilog.Log.CloseAndFlushAsync();
        await _container.DisposeAsync();
        _sentry?.Dispose();
    }

    /// <summary>
    /// A failing step is logged and the service goes on with what works, as the app does with its AfterInit.
    /// </summary>
    private async Task RunDegradable(string step, Func<Task> run)
    {
        try
        {
            await run();
        }
        catch (Exception e)
        {
            _logger!.LogError(e, "{Step} failed; continuing with degraded state", step);
        }
    }
}
