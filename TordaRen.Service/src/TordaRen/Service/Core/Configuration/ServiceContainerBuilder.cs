/*
 * Builds the service's Autofac container. The given service collection, with the options object
 * added, is copied into the builder, and then four feature modules add their own registrations
 * before the container is built once.
 */
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using TordaRen.Lifecycle;
using TordaRen.Service.Features.Vpn.Configuration;
using TordaRen.Service.NetworkFiltering.Configuration;

namespace TordaRen.Service.Core.Configuration;

public static class ServiceContainerBuilder
{
    /// <summary>
    /// Builds the IoC container for TordaRen service.
    /// </summary>
    public static IContainer Build(IServiceCollection serviceCollection, ServiceOptions serviceOptions)
    {
        var builder = new ContainerBuilder();

        // Added before Populate so the options instance is copied across with the rest; adding it
        // afterwards would leave it out of the container.
        serviceCollection.AddSingleton(serviceOptions);
        builder.Populate(serviceCollection);

        // Modules register after Populate, so where a module and the collection register the same
        // service, Autofac resolves the module's registration as the default.
        builder.RegisterModule<ServiceModule>();
        builder.RegisterModule<VpnModule>();
        builder.RegisterModule<LifecycleModule>();
        builder.RegisterModule<NetworkFilterModule>();

        return builder.Build();
    }
}
