/*
 * Registers the tray icon and tray popup view models as singletons, resolvable by type and by
 * interfaces. Only the popup also gets SubscribeOnEventsWhenActivating.
 */
using Autofac;
using TordaRen.App.ViewModels.Tray;

namespace TordaRen.App.Configuration.UIModule;

public sealed class TrayModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<TrayIconViewModel>()
            .AsImplementedInterfaces()
            .AsSelf()
            .SingleInstance();

        builder.RegisterType<TrayPopupViewModel>().AsImplementedInterfaces().AsSelf().SingleInstance().SubscribeOnEventsWhenActivating();
    }
}
