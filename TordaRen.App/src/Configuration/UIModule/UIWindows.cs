/*
 * Acts as the root UI module. It registers the shell view model, pulls in the other UI modules
 * through RegisterModule, and then adds theme, language, modal and overlay services as singletons.
 * Autofac runs each nested module's Load when that module is registered, so registering this one
 * module is enough to assemble the whole UI graph.
 */
using Autofac;
using TordaRen.App.Appearance;
using TordaRen.App.Configuration.UIModule;
using TordaRen.App.Services.Modals;
using TordaRen.App.ViewModels;

namespace TordaRen.App.Configuration.UIModule;

public sealed class UIWindows : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<ShellViewModel>().AsSelf().AsImplementedInterfaces().SingleInstance();

        builder.RegisterModule<CoreViewModelModule>();
        builder.RegisterModule<DashboardModule>();
        builder.RegisterModule<Configuration.UIModule.ResiliencyModule>();
        builder.RegisterModule<SettingsModule>();
        builder.RegisterModule<TrayModule>();
        builder.RegisterModule<UIServices.UIServices>();

        ConfigureUIInfrastructure(builder);
    }

    private static void ConfigureUIInfrastructure(ContainerBuilder builder)
    {
        builder.RegisterType<ThemeManager>()
            .AsImplementedInterfaces()
            .SingleInstance();

        builder.RegisterType<LanguageManager>()
            .AsImplementedInterfaces()
            .SingleInstance();

        builder.RegisterType<ModalsService>().AsImplementedInterfaces().SingleInstance();

        // OverlayHost is the only infrastructure type here that is also registered AsSelf, so it
        // can be resolved by concrete type as well as through its interfaces.
        builder.RegisterType<OverlayHost>().AsImplementedInterfaces().AsSelf().SingleInstance();
    }
}
