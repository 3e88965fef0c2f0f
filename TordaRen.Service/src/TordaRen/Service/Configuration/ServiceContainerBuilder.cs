/*
 * Builds the service's Autofac container. The options object is first added as a singleton to the
 * incoming service collection, that collection is copied into the Autofac builder, and then three
 * modules add their own registrations.
 */
using TordaRen.Lifecycle;
using TordaRen.Service.Options;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using TordaRen.Service.NetworkFiltering.Configuration;

namespace TordaRen.Service.Configuration;

public static class ServiceContainerBuilder
{
    public static IContainer Build(IServiceCollection serviceCollection, ServiceOptions serviceOptions)
    {
        var builder = new ContainerBuilder();

        // This must come before Populate, because Populate copies the collection as it stands when
        // called, so the options registration would otherwise be left out of the container.
        serviceCollection.AddSingleton(serviceOptions);
        builder.Populate(serviceCollection);

        builder.RegisterModule<ServiceModule>();
        builder.RegisterModule<LifecycleModule>();
        builder.RegisterModule<NetworkFilterModule>();

        return builder.Build();
    }
}
