/*
 * Registers the update components. The downloader, process launcher, panel view model and file
 * lock service are singletons. The management service and the required-update coordinator are
 * built as soon as the container is built. The update dialog view model is new on each resolution.
 * Both of the latter pass activation through SubscribeOnEventsWhenActivating.
 */
using TordaRen.App.Services.Update;
using TordaRen.App.ViewModels.Update;
using TordaRen.Common.FileSystem;
using TordaRen.Infrastructure.Services.Update;
using Autofac;

namespace TordaRen.App.Configuration.UIServices;

public sealed class UpdateModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // Registered only as its concrete type, so consumers must depend on UpdateDownloader
        // itself.
        builder.RegisterType<UpdateDownloader>().AsSelf().SingleInstance();
        // AutoActivate creates this service when the container is built, without any consumer
        // asking for it.
        builder.RegisterType<UpdateManagementService>()
            .AsImplementedInterfaces().SingleInstance()
            .AutoActivate();
        // FileLockService
        builder.RegisterType<FileLockService>()
            .AsImplementedInterfaces()
            .SingleInstance();
        
        // Панель обновлений
        builder.RegisterType<UpdatePanelViewModel>()
            .AsImplementedInterfaces()
            .AsSelf()
            .SingleInstance();
        
        builder.RegisterType<UpdateProcessLauncher>().SingleInstance()
            .AsSelf();
        
        builder.RegisterType<AppUpdateDialogViewModel>()
            .InstancePerDependency()
            .SubscribeOnEventsWhenActivating();

        // Auto-activation means the coordinator's activation handler runs when the container is
        // built.
        builder.RegisterType<RequiredUpdateModalCoordinator>()
            .AsImplementedInterfaces().SingleInstance()
            .AsSelf()
            .AutoActivate()
            .SubscribeOnEventsWhenActivating();
    }
}
