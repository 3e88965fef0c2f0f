/*
 * Autofac module that registers the VPN feature's services as container-wide singletons, so every
 * consumer of a given service shares one instance and its state.
 */
using TordaRen.Service.Features.Vpn.Adapter;
using TordaRen.Service.Features.Vpn.ConnectionLifecycle;
using TordaRen.Service.Features.Vpn.Connections.Ikev2;
using TordaRen.Service.Features.Vpn.Network;
using TordaRen.Tunnel;
using Autofac;

namespace TordaRen.Service.Features.Vpn.Configuration;

public sealed class VpnModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // AsSelf plus AsImplementedInterfaces maps the class and each of its interfaces to the
        // same single instance, so resolving either one gives the same object.
        builder.RegisterType<VpnConnectionService>()
            .AsSelf()
            .AsImplementedInterfaces()
            .SingleInstance();

        builder.RegisterType<OtherVpnDetector>()
            .AsSelf()
            .AsImplementedInterfaces()
            .SingleInstance();

        builder.RegisterType<WintunAdapterManager>()
            .AsSelf()
            .AsImplementedInterfaces()
            .SingleInstance();

        builder.RegisterType<VpnConnectionReadiness>()
            .AsSelf()
            .AsImplementedInterfaces()
            .SingleInstance();

        builder.RegisterType<Ikev2VpnConnectionFactory>()
            .AsSelf()
            .AsImplementedInterfaces()
            .SingleInstance();

        // TunnelEngine resolves only through ITunnelEngine, because the concrete type itself is
        // not registered.
        builder.RegisterType<TunnelEngine>()
            .As<ITunnelEngine>()
            .SingleInstance();

        base.Load(builder);
    }
}
