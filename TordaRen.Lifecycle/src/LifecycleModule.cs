/*
 * Registers the three lifecycle executors with Autofac; InstancePerDependency gives each resolve a
 * new executor, so completed handlers are tracked per instance.
 */
using TordaRen.Lifecycle.Executors;
using Autofac;

namespace TordaRen.Lifecycle;

public class LifecycleModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<AfterInitExecutor>()
            .InstancePerDependency();
        builder.RegisterType<AfterStartupExecutor>()
            .InstancePerDependency();
        builder.RegisterType<BeforeShutdownExecutor>()
            .InstancePerDependency();
    }
}
