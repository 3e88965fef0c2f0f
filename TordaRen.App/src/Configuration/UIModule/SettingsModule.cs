/*
 * Registers the settings area's view models: server selection, profile, contact-us flow, general,
 * auto-connect, appearance, language and split tunnelling. Most are container-wide singletons
 * resolvable by concrete type and by interfaces. The exceptions noted below are per-dependency,
 * interface-less or created eagerly when the container is built.
 */
using Autofac;
using TordaRen.App.ViewModels.Settings;
using TordaRen.App.ViewModels.Settings.AutoConnect;
using TordaRen.App.ViewModels.Settings.AutoConnect.ServerSelector;
using TordaRen.App.ViewModels.Settings.ContactUs;
using TordaRen.App.ViewModels.Settings.Profile;
using TordaRen.App.ViewModels.Settings.SplitTunnel;

namespace TordaRen.App.Configuration.UIModule;

public sealed class SettingsModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<ServerSelectorViewModel>().AsSelf().AsImplementedInterfaces().SingleInstance();
        builder.RegisterType<ProfileNavigationViewModel>().AsSelf().AsImplementedInterfaces().SingleInstance();
        builder.RegisterType<ProfileOverviewViewModel>().AsSelf().AsImplementedInterfaces().SingleInstance();
        builder.RegisterType<ReferFriendViewModel>().AsSelf().AsImplementedInterfaces().SingleInstance();
        // The helper is a shared singleton exposed by concrete type only, so every consumer that
        // requests it receives the same instance.
        builder.RegisterType<ContactUsNavigationStateHelper>().AsSelf().SingleInstance();
        builder.RegisterType<ContactUsNavigationViewModel>().AsSelf().AsImplementedInterfaces().SingleInstance();
        builder.RegisterType<ContactUsActionSelectionViewModel>().AsSelf().AsImplementedInterfaces().SingleInstance();
        builder.RegisterType<ContactUsReportingFormViewModel>().AsSelf().AsImplementedInterfaces().SingleInstance();
        builder.RegisterType<ContactUsSuggestNewFeatureViewModel>().AsSelf().AsImplementedInterfaces().SingleInstance();
        builder.RegisterType<ContactUsAccountDeletionViewModel>().AsSelf().AsImplementedInterfaces().SingleInstance();
        // With InstancePerDependency, each resolution creates a new thanks view model, so no state
        // carries over from one resolution to the next.
        builder.RegisterType<ContactUsThanksForFeedbackViewModel>().AsSelf().InstancePerDependency();
        builder.RegisterType<ContactUsDeletionConfirmedViewModel>().AsSelf().AsImplementedInterfaces().SingleInstance();
        builder.RegisterType<SettingsNavigationViewModel>().AsSelf().AsImplementedInterfaces().SingleInstance();
        // AutoActivate makes Autofac construct this singleton when the container is built instead
        // of on first resolve. Its constructor therefore runs at startup even if nothing ever
        // requests it.
        builder.RegisterType<GeneralSettingsViewModel>().AsSelf().AsImplementedInterfaces().SingleInstance().AutoActivate();
        builder.RegisterType<AutoConnectSettingsViewModel>().AsSelf().AsImplementedInterfaces().SingleInstance();
        // Each resolution gets a new AppSelectionViewModel, while the split-tunnelling view models
        // that follow are shared singletons.
        builder.RegisterType<AppSelectionViewModel>().AsSelf().AsImplementedInterfaces().InstancePerDependency();
        builder.RegisterType<AppearanceSettingsViewModel>().AsSelf().AsImplementedInterfaces().SingleInstance();
        builder.RegisterType<LanguageSettingsViewModel>().AsSelf().AsImplementedInterfaces().SingleInstance();
        builder.RegisterType<SplitTunnelingDomainsViewModel>().AsSelf().AsImplementedInterfaces().SingleInstance();
        // Unlike the registrations around it, SplitTunnelingAppsViewModel is exposed by concrete
        // type only and cannot be resolved through an interface.
        builder.RegisterType<SplitTunnelingAppsViewModel>().AsSelf().SingleInstance();
        builder.RegisterType<SplitTunnelingSettingsViewModel>().AsSelf().AsImplementedInterfaces().SingleInstance();
    }
}
