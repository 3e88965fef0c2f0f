/*
 * Autofac module that gathers the app's root registrations. It pulls in four nested modules and
 * registers four services as container-wide singletons exposed through the interfaces they
 * implement.
 */
using TordaRen.App.Configuration.UIModule;
using TordaRen.App.Configuration.UIServices;
using TordaRen.App.Services.Startup;
using TordaRen.App.Views;
using TordaRen.Common.AppPaths;
using Autofac;
using CommunityToolkit.Mvvm.Messaging;

namespace TordaRen.App.Configuration;

public sealed class ApplicationModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // No lifetime is set, so each resolve of ShellView gets a new instance.
        builder.RegisterType<ShellView>();

        builder.RegisterModule<UIWindows>();
        builder.RegisterModule<UpdateModule>();
        builder.RegisterModule<ServiceModule>();
        builder.RegisterModule<VpnServicesModule>();

        builder.RegisterType<AppPathsProvider>().AsImplementedInterfaces().SingleInstance();
        builder.RegisterType<StartupCommandHandler>().AsImplementedInterfaces().SingleInstance();
        builder.RegisterType<JumpListService>().AsImplementedInterfaces().SingleInstance();
        builder.RegisterType<AppStartHealthCheckService>().AsImplementedInterfaces().SingleInstance();

        // Every IMessenger resolve returns the same process-wide weak-reference messenger, which
        // is the one the activation hook subscribes recipients to.
        builder.RegisterInstance<IMessenger>(WeakReferenceMessenger.Default);
    }
}
