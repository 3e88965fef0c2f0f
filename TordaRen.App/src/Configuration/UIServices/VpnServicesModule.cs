/*
 * Wires up VPN connection services. Server providers, connection managers, handlers and state
 * services are singletons. The connection behaviors are per-dependency types resolved by concrete
 * class. A factory builds one VpnConnectionPipeline, adds nine behaviors to it in a fixed order
 * and shares that pipeline as a singleton. The state service is created when the container is
 * built.
 */
using TordaRen.Core.Interfaces.Diagnostics;
using TordaRen.Core.Interfaces.VPN;
using TordaRen.Infrastructure.Services.Connections;
using TordaRen.Infrastructure.Services.VPN;
using TordaRen.Infrastructure.Services.VPN.Behaviors;
using TordaRen.Infrastructure.Services.VPN.Handler;
using Autofac;
using Microsoft.Extensions.Logging;
using Module = Autofac.Module;
using TordaRen.App.Services.Vpn;
using TordaRen.App.Services.Vpn.Behaviors;

namespace TordaRen.App.Configuration.UIServices;

public sealed class VpnServicesModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<VpnServerProvider>()
            .AsImplementedInterfaces()
            .SingleInstance();

        builder.RegisterType<BackendEndpointsReloadNotifier>()
            .AsImplementedInterfaces()
            .SingleInstance();
        
        builder.RegisterType<VpnConnectionManager>()
            .AsImplementedInterfaces().SingleInstance();
        
        builder.RegisterType<VpnConnectionCancelHandler>().AsImplementedInterfaces().SingleInstance();
        
        builder.RegisterType<VpnConnectionDisconnectHandler>().AsImplementedInterfaces().SingleInstance();
        
        // AutoActivate builds this service when the container is built, so it exists before any
        // consumer requests it.
        builder.RegisterType<VpnConnectionStateService>()
            .AsSelf().AsImplementedInterfaces()
            .AutoActivate()
            .SingleInstance();

        builder.RegisterType<VpnConnectionRestorer>().SingleInstance()
            .AsImplementedInterfaces();

        builder.RegisterType<FavoriteServersService>()
            .AsSelf()
            .AsImplementedInterfaces()
            .SingleInstance();
        
        builder.RegisterType<RemoteOtherVpnDetector>().SingleInstance()
            .AsImplementedInterfaces();

        // Each behavior is registered AsSelf with InstancePerDependency, so every Resolve returns
        // a new instance by concrete type, which is how the pipeline factory below obtains them.
        builder.RegisterType<VpnConflictCheckBehavior>().InstancePerDependency().AsSelf();
        
        builder.RegisterType<VpnSubscriptionHandlingBehavior>().InstancePerDependency().AsSelf();
        
        builder.RegisterType<VpnNetworkCheckBehavior>().InstancePerDependency().AsSelf();
        
        builder.RegisterType<VpnPauseResumeBehavior>().InstancePerDependency().AsSelf();
        
        builder.RegisterType<VpnServicePreparationBehavior>().InstancePerDependency().AsSelf();
        
        builder.RegisterType<VpnServerGatewayFailoverBehavior>().InstancePerDependency().AsSelf();

        builder.RegisterType<VpnErrorHandlingBehavior>().InstancePerDependency().AsSelf();

        builder.RegisterType<VpnFaultStateBehavior>().InstancePerDependency().AsSelf();

        builder.RegisterType<AsaEndpointWalker>().InstancePerDependency().AsSelf();

        builder.RegisterType<VpnAsaFailoverBehavior>().InstancePerDependency().AsSelf();

        // The lambda runs once because the registration is SingleInstance, so the pipeline holds
        // the only behavior instances it ever resolves. IErrorLogReporter, IVpnPhaseContext and
        // the logger must be registered in the container, or Resolve throws when the pipeline is
        // first requested.
        builder.Register(c =>
        {
            var pipeline = new VpnConnectionPipeline(
                c.Resolve<IErrorLogReporter>(),
                c.Resolve<IVpnPhaseContext>(),
                c.Resolve<ILogger<VpnConnectionPipeline>>());

            // Behaviors are passed to Use in this order; moving a line changes the position that
            // behavior takes in the pipeline.
            pipeline.Use(c.Resolve<VpnFaultStateBehavior>());
            pipeline.Use(c.Resolve<VpnErrorHandlingBehavior>());
            pipeline.Use(c.Resolve<VpnSubscriptionHandlingBehavior>());
            pipeline.Use(c.Resolve<VpnNetworkCheckBehavior>());
            pipeline.Use(c.Resolve<VpnConflictCheckBehavior>());
            pipeline.Use(c.Resolve<VpnPauseResumeBehavior>());
            pipeline.Use(c.Resolve<VpnServicePreparationBehavior>());
            pipeline.Use(c.Resolve<VpnServerGatewayFailoverBehavior>());
            // AsaEndpointWalker is not resolved here; it is only supplied where a dependent
            // requests it.
            pipeline.Use(c.Resolve<VpnAsaFailoverBehavior>());

            // Exposed as its concrete type and all its interfaces, every route returning this one
            // pipeline.
            return pipeline;
        }).AsSelf().AsImplementedInterfaces().SingleInstance();
        
        builder.RegisterType<VpnConnectionErrorStateHandler>()
            .AsImplementedInterfaces()
            .SingleInstance();
    }
}
