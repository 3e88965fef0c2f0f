using TordaRen.Infrastructure.Constants;
using TordaRen.Infrastructure.Grpc;
using TordaRen.Infrastructure.Services.Resiliency;
using TordaRen.Infrastructure.Services.VPN;
using TordaRen.Infrastructure.Services.Win32Service;
using TordaRen.Core.Interfaces.Win32Service;
using TordaRen.Rpc.Configuration;
using TordaRen.Rpc.Contract.Constants;
using TordaRen.Rpc.Contracts;
using TordaRen.Rpc.Extensions;
using TordaRen.Rpc.Hosting;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;

namespace TordaRen.Infrastructure.Ioc.Modules;

/// <summary>
/// Autofac module that registers all named pipe RPC services, hosts, clients,
/// and caller implementations for IPC between the app and service processes.
/// </summary>
public sealed class ServicePipeModule : Module
{
    /// <summary>
    /// Sets up the RPC pipes. The app hosts the lifecycle notification endpoint on its own pipe and
    /// acts as a client of the Windows service pipe.
    /// </summary>
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterModule<RpcModule>();

        var services = new ServiceCollection();

        // Only VpnLifecycleNotificationsRpc is served on the app pipe. A type served there must be
        // added to TargetTypes.
        // Built when the fleet is, as the service's segments are.
        services.AddSingleton(_ => new RpcHostingFleetSegments([
            new()
            {
                Options = new(PipeServerNames.AppRpcPipeName),
                TargetTypes = [typeof(VpnLifecycleNotificationsRpc)]
            }
        ]));

        builder.RegisterType<VpnLifecycleNotificationsRpc>()
            .AsSelf()
            .SingleInstance();

        builder.RegisterRpcClient(PipeServerNames.WindowsServiceRpcPipeName);
        builder.RegisterRpcContract<IRpcContractController>();

        // Copies the hosting segments from the local collection into Autofac. Without this the
        // segment setup is never registered.
        builder.Populate(services);

        // A new controller for each dependency, so no instance is shared between consumers.
        builder.RegisterType<Win32ServiceController>()
            .As<IServiceController>()
            .InstancePerDependency();

        builder.RegisterType<BackgroundProcessManager>().AsImplementedInterfaces().SingleInstance();
        builder.RegisterType<SafeRpcContractController>().As<ISafeRpcContractController>().InstancePerDependency();
    }
}
