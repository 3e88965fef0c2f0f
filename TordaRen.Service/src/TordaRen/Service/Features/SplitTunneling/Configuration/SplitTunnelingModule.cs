using TordaRen.Service.Features.SplitTunneling.PerApp;
using TordaRen.Service.Features.SplitTunneling.PerRoute;
using Autofac;

namespace TordaRen.Service.Features.SplitTunneling.Configuration;

/// <summary>
/// Autofac module wiring up every collaborator the split-tunneling pipeline needs.
/// </summary>
public class SplitTunnelingModule : Module
{
    /// <summary>
    /// AsImplementedInterfaces exposes a type only through its interfaces.
    /// SplitTunnelDomainMonitor, registered without it, resolves only as its concrete type.
    /// </summary>
    protected override void Load(ContainerBuilder builder)
    {
        // Per-route pipeline.
        builder.RegisterType<SplitTunnelEntryResolver>()
                .AsImplementedInterfaces()
                .SingleInstance();

        // Every registration here is a single shared instance. The per-app enforcer needs this,
        // because its constructor subscribes to driver readiness and its lock and phase must be
        // shared.
        builder.RegisterType<SplitTunnelRouteEnforcer>()
                .AsImplementedInterfaces()
                .SingleInstance();

        // Per-app enforcer (driver redirect / soft-block hybrid).
        builder.RegisterType<SplitTunnelAppEnforcer>()
                .AsImplementedInterfaces()
                .SingleInstance();

        // Domain monitor and full-tunnel route controller.
        builder.RegisterType<SplitTunnelDomainMonitor>()
                .SingleInstance();

        builder.RegisterType<SplitTunnelFullTunnelRouteController>()
                .AsImplementedInterfaces()
                .SingleInstance();

        builder.RegisterType<SplitTunnelCoordinator>()
                .AsImplementedInterfaces()
                .SingleInstance();

        // Public façade.
        builder.RegisterType<SplitTunnelingService>()
                .AsImplementedInterfaces()
                .SingleInstance();
    }
}
