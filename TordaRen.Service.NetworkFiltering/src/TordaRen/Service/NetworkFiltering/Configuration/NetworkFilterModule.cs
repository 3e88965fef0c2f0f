/*
 * Autofac module that registers the filtering services as singletons under the interfaces they
 * implement, so one FilterEngine and its pair of WFP sessions is shared by all consumers.
 */
using TordaRen.Service.NetworkFiltering.Engine;
using TordaRen.Service.NetworkFiltering.Protection;
using TordaRen.Service.NetworkFiltering.SplitTunneling;
using Autofac;

namespace TordaRen.Service.NetworkFiltering.Configuration;

public sealed class NetworkFilterModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // An IFilterEngine registered earlier, such as a substitute, takes precedence over this
        // one.
        builder.RegisterType<FilterEngine>().AsImplementedInterfaces().SingleInstance()
            .IfNotRegistered(typeof(IFilterEngine));
        builder.RegisterType<Firewall>().AsImplementedInterfaces().SingleInstance();

        builder.RegisterType<SplitTunnelingCalloutInstaller>().AsImplementedInterfaces().SingleInstance();
        builder.RegisterType<SplitTunnelWfpBypass>().AsImplementedInterfaces().SingleInstance();

        base.Load(builder);
    }
}
