/*
 * Autofac module registering three service-health and RPC error-handling types as singletons.
 */
using TordaRen.App.Services.Resiliency;
using TordaRen.Infrastructure.Grpc;
using Autofac;

namespace TordaRen.App.Configuration.UIServices;

public sealed class ServiceModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<ServiceHealthChecker>().AsImplementedInterfaces().SingleInstance();
        builder.RegisterType<ServiceStatusModalHandler>().AsImplementedInterfaces().SingleInstance();
        // Registered AsSelf only, so consumers must ask for this concrete type rather than an
        // interface.
        builder.RegisterType<ServiceRpcRequestingExceptionHandler>().AsSelf().SingleInstance();
    }
}
