using TordaRen.Common.AppPaths;
using TordaRen.Common.Network;
using TordaRen.Common.PowerEvents;
using TordaRen.Core.Diagnostics;
using TordaRen.Core.Interfaces.Diagnostics;
using TordaRen.Core.Settings.Json;
using TordaRen.Rpc.Configuration;
using TordaRen.Rpc.Contracts;
using TordaRen.Rpc.Extensions;
using TordaRen.Service.Core.Driver.Client;
using TordaRen.Service.Core.Driver.Installation;
using TordaRen.Service.Core.Driver.Monitoring;
using TordaRen.Service.Features.KillSwitch;
using TordaRen.Service.Features.ServiceSettings;
using TordaRen.Service.Features.Settings;
using TordaRen.Service.Features.SplitTunneling;
using TordaRen.Service.Features.SplitTunneling.Configuration;
using TordaRen.Service.Features.Statistics;
using TordaRen.Service.Features.Update;
using TordaRen.Service.Features.Vpn.ConnectionLifecycle.Rpc;
using TordaRen.Service.Features.Vpn.ServerManagement;
using TordaRen.Service.Infrastructure;
using TordaRen.Service.Rpc;
using Autofac;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using Sentry;
using Sentry.Extensibility;

namespace TordaRen.Service.Core.Configuration;

public class ServiceModule : Module
{
    /// <summary>
    /// Registration order matters only where later registrations override earlier ones; otherwise
    /// Autofac resolves lazily, so modules can reference each other's services.
    /// </summary>
    protected override void Load(ContainerBuilder builder)
    {
        // Driver services module
        builder.RegisterModule<DriverModule>();
        // Json settings module
        var serviceSettingsPath = Path.Combine(ServicePaths.DataDirectoryPath, "service-settings.json");
        // Every interface the storage implements gets the one shared instance bound to the service
        // settings file under the data directory.
        builder.RegisterType<JsonFileSettingStorage>()
            .AsImplementedInterfaces()
            .WithParameter(TypedParameter.From(serviceSettingsPath))
            .SingleInstance();
        builder.RegisterType<ServiceSettingManager>().As<IServiceSettingManager>().SingleInstance();

        builder.RegisterType<SystemPowerMonitor>().AsImplementedInterfaces().SingleInstance();
        builder.RegisterType<TcpSessionTerminator>().AsImplementedInterfaces().SingleInstance();
        builder.RegisterType<InternetConnectivityCheckerAdapter>().AsImplementedInterfaces().SingleInstance();
        builder.RegisterType<AppPathsProvider>().AsImplementedInterfaces().SingleInstance();
        // The process-wide default messenger is registered as an instance, so the container never
        // disposes it.
        builder.RegisterInstance(WeakReferenceMessenger.Default).As<IMessenger>();
        // AutoActivate builds these singletons when the container is built, so their subscriptions
        // exist before any request arrives.
        builder.RegisterType<VpnConnectionRequestHandler>().AsSelf().AutoActivate().AsImplementedInterfaces().SingleInstance();
        builder.RegisterType<VpnConnectionRpcClient>().AsSelf().AutoActivate().AsImplementedInterfaces().SingleInstance();
        builder.RegisterType<VpnConnectionsServerIpStore>().AsImplementedInterfaces().AutoActivate().SingleInstance();

        builder.RegisterType<HostingSettingsService>().AsImplementedInterfaces().SingleInstance();
        builder.RegisterType<KillSwitchService>().AsImplementedInterfaces().SingleInstance();
        builder.RegisterType<UpdateExecutorService>().AsImplementedInterfaces().SingleInstance();
        builder.RegisterType<ConnectionStatisticsStorage>().AsImplementedInterfaces()
            .AutoActivate()
            .SingleInstance();
        // The Sentry hub is a static singleton owned by the Sentry SDK, so ExternallyOwned keeps
        // the container from disposing it.
        builder.Register(_ => HubAdapter.Instance)
            .As<IHub>()
            .ExternallyOwned()
            .SingleInstance();

        builder.RegisterType<SentryIntegration>().AsSelf().SingleInstance();
        // The crash-report opt-in is read through a delegate on each use, so changing the setting
        // takes effect without rebuilding the reporter.
        builder.Register(ctx =>
            {
                var logger = ctx.Resolve<ILogger<ServiceSentryService>>();
                var settingsManager = ctx.Resolve<IServiceSettingManager>();
                var hub = ctx.Resolve<IHub>();
                return new ServiceSentryService(
                    hub,
                    () => settingsManager.SendCrashReports,
                    logger,
                    NullErrorLogReporter.Instance
                );
            })
            .As<ICrashReporter>()
            .SingleInstance();

        builder.RegisterModule<RpcModule>();
        builder.RegisterModule<SplitTunnelingModule>();

        builder.RegisterRpcEndpoint<IRpcContractController, RpcContractController>();


        base.Load(builder);
    }
}
