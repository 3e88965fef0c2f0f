/*
 * Registers the error and failure view models as InstancePerDependency, so each resolution builds
 * a fresh object rather than sharing one.
 */
using Autofac;
using TordaRen.App.ViewModels.Resiliency;

namespace TordaRen.App.Configuration.UIModule;

public sealed class ResiliencyModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<ErrorBoxViewModel>().InstancePerDependency();
        builder.RegisterType<ServiceFailureViewModel>().InstancePerDependency();
        builder.RegisterType<NoBackendAvailabilityOnAppStartupViewModel>().InstancePerDependency().SubscribeOnEventsWhenActivating();
    }
}
