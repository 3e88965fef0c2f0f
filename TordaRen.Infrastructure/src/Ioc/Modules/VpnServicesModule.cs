/*
 * Registers the VPN connection, server, statistics, restore, favorites and callback services with
 * Autofac, each as a single shared instance. Types marked AutoActivate are built when the
 * container is built, not on first use. The two decorators wrap IVpnConnectionManager in
 * registration order, so callers get Concurrent around TimeBound around the base manager.
 */
using TordaRen.Core.Interfaces.VPN;
using TordaRen.Infrastructure.Services.Statistics;
using TordaRen.Infrastructure.Services.VPN;
using Autofac;

namespace TordaRen.Infrastructure.Ioc.Modules;

public class VpnServicesModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // Registered only under its interfaces, so resolving IVpnConnectionManager yields the
        // decorated chain, not this bare instance.
        builder.RegisterType<VpnConnectionManager>()
            .AsImplementedInterfaces()
            .AutoActivate()
            .SingleInstance();

        // AsSelf together with the interfaces makes the concrete type and every interface resolve
        // to the same single instance.
        builder.RegisterType<VpnServiceCaller>()
            .AsSelf()
            .AsImplementedInterfaces()
            .SingleInstance();

        builder.RegisterType<VpnConnectionStatisticsServiceClient>()
            .AsImplementedInterfaces()
            .SingleInstance();

        builder.RegisterType<VpnServerProvider>()
            .AsImplementedInterfaces()
            .SingleInstance();

        builder.RegisterType<VpnConnectionStateService>()
            .AsSelf()
            .AsImplementedInterfaces()
            .AutoActivate()
            .SingleInstance();

        builder.RegisterType<VpnConnectionRestorer>()
            .AsImplementedInterfaces()
            .SingleInstance();

        // 1. First decorator: TimeBoundVpnConnectionManager (wraps base VpnConnectionManager)
        builder.RegisterDecorator<TimeBoundVpnConnectionManager, IVpnConnectionManager>();

        // 2. Second decorator: ConcurrentVpnConnectionManager (wraps TimeBoundVpnConnectionManager)
        builder.RegisterDecorator<ConcurrentVpnConnectionManager, IVpnConnectionManager>();

        builder.RegisterType<FavoriteServersService>()
            .AsSelf()
            .AsImplementedInterfaces()
            .SingleInstance();

        builder.RegisterType<VpnServiceCallbackGrpc>()
            .AsSelf()
            .AsImplementedInterfaces()
            .AutoActivate()
            .SingleInstance();
    }
}
