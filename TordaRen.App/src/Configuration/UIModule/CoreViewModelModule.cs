/*
 * Registers the app's main view models with Autofac. The side bar, workspace, login and map view
 * models are shared singletons, resolvable both by concrete type and by their interfaces. Dialog
 * view models get a new instance on each resolution. The subscription alert singleton is created
 * as soon as the container is built.
 */
using TordaRen.App.ViewModels;
using TordaRen.App.ViewModels.Map;
using TordaRen.App.ViewModels.Onboarding;
using TordaRen.App.ViewModels.Settings;
using TordaRen.App.ViewModels.Subscription;
using Autofac;

namespace TordaRen.App.Configuration.UIModule;

/// <summary>
/// Регистратор основных view моделей приложения
/// </summary>
public sealed class CoreViewModelModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<SideBarPanelViewModel>().AsSelf()
            .AsImplementedInterfaces().SingleInstance();
        
        builder.RegisterType<WorkspacePanelViewModel>().AsSelf()
            .AsImplementedInterfaces().SingleInstance();
        
        builder.RegisterType<LoginViewModel>().AsSelf()
            .AsImplementedInterfaces().SingleInstance();
        
        builder.RegisterType<VpnMapViewModel>().AsSelf()
            .AsImplementedInterfaces().SingleInstance();

        // Non-activated — создаются только при показе диалога
        builder.RegisterType<OnboardingViewModel>().InstancePerDependency().AsSelf();
        // With no As call, Autofac exposes the type only as itself.
        builder.RegisterType<CheckIpPopupViewModel>().InstancePerDependency();
        builder.RegisterType<NoSubscriptionDialogViewModel>().InstancePerDependency();

        // AutoActivate builds this singleton when the container is built, even if nothing requests
        // it.
        builder.RegisterType<SubscriptionNotificationAlertViewModel>().AsSelf()
            .AsImplementedInterfaces().SingleInstance().AutoActivate();
    }
}
