/*
 * Binds UI service implementations to their interfaces in Autofac. Almost all of them are
 * singletons shared by every consumer. The statistics service is the exception: each dependent
 * gets its own instance.
 */
using Autofac;
using TordaRen.App.Core.Map;
using TordaRen.App.Services;
using TordaRen.App.Services.Dialog;
using TordaRen.App.Services.Statistic;

namespace TordaRen.App.Configuration.UIServices;

/// <summary>
/// Адаптер для связи контракта Core с конкретной реализацией UI
/// </summary>
public sealed class UIServices : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // Карта
        builder.RegisterType<MapVisualProvider>()
            .AsImplementedInterfaces()
            .SingleInstance();

        // Навигация UI
        builder.RegisterType<NavigationService>()
            .AsImplementedInterfaces()
            .SingleInstance();
        
        builder.RegisterType<UserStateService>()
            .AsImplementedInterfaces()
            .SingleInstance();

        builder.RegisterType<VolatileStateHolder>()
            .AsImplementedInterfaces()
            .SingleInstance();
        
        // InstancePerDependency gives every constructor or Resolve call a separate
        // UserStatisticService.
        builder.RegisterType<UserStatisticService>()
            .AsImplementedInterfaces()
            .InstancePerDependency();

        // The service is exposed only as IFaviconService, so its other interfaces and its concrete
        // type cannot be resolved.
        builder.RegisterType<FaviconService>().As<IFaviconService>().SingleInstance();
        
        builder.RegisterType<OnboardingOverlayService>()
            .AsImplementedInterfaces()
            .SingleInstance();
        
        // Resolving by concrete type or by any interface returns the same single instance.
        builder.RegisterType<IpPopupHandler>()
            .AsSelf()
            .AsImplementedInterfaces()
            .SingleInstance();
    }
}
