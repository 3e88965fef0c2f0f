/*
 * Registers the driver installer, the device client, the callout driver service and its monitor in
 * Autofac, each as one shared instance. The monitor is exposed under the interfaces it implements,
 * so the object that gets startup and shutdown callbacks also reports readiness, and they share
 * one cancellation source and background task.
 */
using Autofac;
using TordaRen.Service.Core.Driver;
using TordaRen.Service.Core.Driver.Client;
using TordaRen.Service.Core.Driver.Installation;
using TordaRen.Service.Core.Driver.Monitoring;

namespace TordaRen.Service.Core.Configuration;

public class DriverModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<DriverInstaller>()
            .As<IDriverInstaller>()
            .SingleInstance();
        builder.RegisterType<DriverClient>()
            .As<IDriverClient>()
            .SingleInstance();
        builder.RegisterType<CalloutDriverService>()
            .As<ICalloutDriverService>()
            .SingleInstance();
        builder.RegisterType<CalloutDriverMonitor>()
            .AsImplementedInterfaces()
            .SingleInstance();
    }
}
