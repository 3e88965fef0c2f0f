/*
 * Registers the client's services with an Autofac ContainerBuilder. Most are single instances
 * exposed through their implemented interfaces. It also adds the HTTP and named pipe RPC modules,
 * the WebSocket message handlers, the settings storage and the Sentry error reporting types.
 * RegisterServices is the entry point: it calls RegisterWebSocketServices and
 * ConfigureAppSettings, and copies a Microsoft dependency injection service collection into the
 * builder partway through. Autofac takes the last registration of a service as its default, so the
 * position of that copy decides which side wins when both register the same service.
 */
using TordaRen.Common.Constants;
using TordaRen.Common.PowerEvents;
using TordaRen.Core.Diagnostics;
using TordaRen.Core.Interfaces;
using TordaRen.Core.Interfaces.Application;
using TordaRen.Core.Interfaces.Authentication;
using TordaRen.Core.Interfaces.Configuration;
using TordaRen.Core.Interfaces.Diagnostics;
using TordaRen.Core.Interfaces.Logger;
using TordaRen.Core.Interfaces.Settings;
using TordaRen.Core.Interfaces.State;
using TordaRen.Core.Settings.Json;
using TordaRen.Infrastructure.Http.Configuration;
using TordaRen.Infrastructure.Ioc.Modules;
using TordaRen.Infrastructure.Services.Application;
using TordaRen.Infrastructure.Services.Authentication;
using TordaRen.Infrastructure.Services.Configuration;
using TordaRen.Infrastructure.Services.Configuration.Startup;
using TordaRen.Infrastructure.Services.Connections;
using TordaRen.Infrastructure.Services.Logger;
using TordaRen.Infrastructure.Services.Network;
using TordaRen.Infrastructure.Services.Settings;
using TordaRen.Infrastructure.WebSockets;
using TordaRen.Infrastructure.WebSockets.Abstract;
using TordaRen.Infrastructure.WebSockets.Handlers;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.IO;
using Sentry;
using Sentry.Extensibility;

namespace TordaRen.Infrastructure.Ioc;

public static class ContainerBuild
{
    /// <summary>
    /// Extension entry point that returns the same builder so calls can chain; the caller builds
    /// the container afterwards.
    /// </summary>
    public static ContainerBuilder RegisterServices(this ContainerBuilder builder, IServiceCollection serviceCollection)
    {
        builder.RegisterType<SystemPowerMonitor>()
            .AsImplementedInterfaces()
            .SingleInstance();

        builder.RegisterModule<HttpModule>();
        builder.RegisterModule<ServicePipeModule>();

        builder.RegisterType<SynchronizedSettingsManager>()
            .AsImplementedInterfaces()
            .SingleInstance();

        builder.RegisterWebSocketServices();
        // Copies every registration in serviceCollection into Autofac. Types registered above this
        // line yield to a collection entry for the same service, and types registered below it
        // take precedence over one.
        builder.Populate(serviceCollection);

        builder.RegisterType<ApplicationLifeManager>()
            .As<IApplicationLifeManager>()
            .SingleInstance();

        // Registered as itself and as its interfaces, with both resolving to one shared instance.
        // AutoActivate creates it when the container is built rather than on first resolve.
        builder.RegisterType<NamedPipeServer>()
            .AsSelf()
            .AsImplementedInterfaces()
            .SingleInstance()
            .AutoActivate();

        // Auto-activated as well, so the instance exists as soon as the container is built even if
        // nothing asks for it.
        builder.RegisterType<NamedPipeMessageHandler>()
            .AsImplementedInterfaces()
            .SingleInstance()
            .AutoActivate();

        ConfigureAppSettings(builder);

        builder.RegisterType<UserAuthInfoStorage>()
            .AsImplementedInterfaces()
            .SingleInstance();

        builder.RegisterType<IdentityUrlResolver>()
            .As<IIdentityUrlResolver>()
            .SingleInstance();

        builder.RegisterType<UserAuthenticator>()
            .AsImplementedInterfaces()
            .SingleInstance();

        builder.RegisterType<NavigableUrls>()
            .As<INavigableUrls>()
            .SingleInstance();

        // InstancePerDependency gives each consumer a new AutoStartup, which holds no state
        // besides its logger.
        builder.RegisterType<AutoStartup>()
            .As<IAutoStartup>()
            .InstancePerDependency();

        builder.RegisterType<AutoConnect>()
            .AsImplementedInterfaces()
            .SingleInstance();

        builder.RegisterType<NetworkConnectionStatusService>()
            .AsImplementedInterfaces()
            .SingleInstance();

        builder.RegisterType<BackendServersAvailabilityService>()
            .AsImplementedInterfaces()
            .SingleInstance();

        builder.RegisterType<PauseConnectionService>()
            .AsImplementedInterfaces()
            .SingleInstance();

        builder.RegisterType<LogFileService>()
            .As<ILogFileService>()
            .SingleInstance();

        return builder;
    }

    private static void ConfigureAppSettings(ContainerBuilder builder)
    {
        var dataDir = ApplicationPaths.DataDirectoryPath;

        // The settings file lives in the application data directory. TypedParameter hands this
        // string to the storage constructor's string-typed parameter.
        var settingsPath = Path.Combine(dataDir, "settings.json");
        builder.RegisterType<JsonFileSettingStorage>()
            .AsImplementedInterfaces()
            .WithParameter(TypedParameter.From(settingsPath))
            .SingleInstance();

        builder.RegisterType<AppSettings>()
            .As<IAppSettings>()
            .SingleInstance();

        // Uses the static Sentry hub adapter; ExternallyOwned keeps disposal of the container from
        // disposing it.
        builder.Register<IHub>(_ => HubAdapter.Instance)
            .As<IHub>()
            .ExternallyOwned()
            .SingleInstance();

        // Built by hand so crash reporting can be passed as a delegate. SendCrashReports is read
        // on each call, so toggling the setting later takes effect without rebuilding the service.
        builder.Register(ctx =>
            {
                var logger = ctx.Resolve<ILogger<ClientSentryService>>();
                var appSettings = ctx.Resolve<IAppSettings>();
                var volatileStateHolder = ctx.Resolve<IVolatileStateHolder>();
                var sentryHub = ctx.Resolve<IHub>();
                var errorLogReporter = ctx.Resolve<IErrorLogReporter>();

                return new ClientSentryService(sentryHub, () => appSettings.SendCrashReports, logger, appSettings, volatileStateHolder, errorLogReporter);
            }).AsImplementedInterfaces()
            .SingleInstance();

        builder.RegisterType<SentryIntegration>()
            .AsSelf()
            .SingleInstance();
    }

    private static ContainerBuilder RegisterWebSocketServices(this ContainerBuilder builder)
    {
        // Each handler is registered under the same IWebSocketMessageHandler service. Resolving
        // IEnumerable<IWebSocketMessageHandler> yields all seven, while resolving a single one
        // yields the last, DCUpdatedMessageHandler.
        builder.RegisterType<SubscriptionPaymentMessageHandler>()
            .As<IWebSocketMessageHandler>()
            .SingleInstance();

        builder.RegisterType<SubscriptionExpiredMessageHandler>()
            .As<IWebSocketMessageHandler>()
            .SingleInstance();

        builder.RegisterType<TokenExpiredMessageHandler>()
            .As<IWebSocketMessageHandler>()
            .SingleInstance();

        builder.RegisterType<TokenMessageHandler>()
            .As<IWebSocketMessageHandler>()
            .SingleInstance();

        builder.RegisterType<LogoutMessageHandler>()
            .As<IWebSocketMessageHandler>()
            .SingleInstance();

        builder.RegisterType<AccountSettingChangedHandler>()
            .As<IWebSocketMessageHandler>()
            .SingleInstance();

        builder.RegisterType<DCUpdatedMessageHandler>()
            .As<IWebSocketMessageHandler>()
            .SingleInstance();

        builder.RegisterType<WebSocketConnectionService>()
            .AsImplementedInterfaces()
            .SingleInstance();

        return builder;
    }
}
