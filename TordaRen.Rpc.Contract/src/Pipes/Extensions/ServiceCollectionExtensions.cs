/*
 * Wires the pipe RPC parts into a dependency injection container: shared read/write and encryption
 * services, a server answering command, event, query and server-information requests on one public
 * pipe name, and a client sending to a list of observed pipes. ThrowMaybe checks the settings
 * before the server or client registrations are added, so a misconfiguration throws at setup
 * rather than at first use.
 */
using TordaRen.ProcessCommunication.Common.Exceptions;
using TordaRen.Rpc.Contract.Client;
using TordaRen.Rpc.Contract.Common;
using TordaRen.Rpc.Contract.Discovery.PipeLookup;
using TordaRen.Rpc.Contract.Pipes.ReadWrite;
using TordaRen.Rpc.Contract.PipeSub;
using TordaRen.Rpc.Contract.Server;
using Microsoft.Extensions.DependencyInjection;
using TordaRen.Rpc.Contract.Encryption;

namespace TordaRen.Rpc.Contract.Pipes.Extensions;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddPipeReadWrite(this IServiceCollection services)
    {
        services.AddSingleton<IMessageCipher, AesMessageCipher>();
        services.AddSingleton<IKeyStorage, KeyStorage>();
        services.AddSingleton<ICertificateHashStorage, CertificateHashStorage>();
        services.AddSingleton<IPrivateReadWrite, PrivateReadWrite>();
        services.AddSingleton<IPublicReadWrite, PublicReadWrite>();

        return services;
    }

    internal static IServiceCollection ThrowMaybe(this IServiceCollection services, PipeClientSettings settings)
    {
        // A client with no pipe names to observe could never find a server, so registration stops
        // here.
        if (settings.PipeNamesObserved.Length == 0)
        {
            throw new PipeMisconfiguredException("PipeNamesObserved must not be empty.");
        }
        return services;
    }

    internal static IServiceCollection ThrowMaybe(this IServiceCollection services, PipeServerSettings settings)
    {
        // Null and empty base names are both rejected.
        if (string.IsNullOrEmpty(settings.ServerNamePublic.BaseName))
        {
            throw new PipeMisconfiguredException("ServerNamePublic must not be empty.");
        }
        return services;
    }

    public static IServiceCollection AddPipeServer(this IServiceCollection services, PipeServerSettings settings)
    {
        services.ThrowMaybe(settings);
        // The allow list is read from the settings when the singleton is first resolved, not at
        // registration.
        services.AddSingleton<IPipeAllow>(_ => new PipeAllow(settings.AllowedReadWrite));
        services.AddSingleton<IServerStreamPool, ServerStreamPool>();

        // Each target is registered once as its concrete type, and every interface forwards to
        // that instance, so handlers added through ICommandTarget are the same ones the pipe
        // server serves and reports.
        services.AddSingleton<ServeCommandTarget>();
        services.AddSingleton<ICommandTarget>(s => s.GetRequiredService<ServeCommandTarget>());
        services.AddSingleton<IServeRequest<IpcRequest, IpcResponse>>(s => s.GetRequiredService<ServeCommandTarget>());
        services.AddSingleton<IProvideServerInfo>(s => s.GetRequiredService<ServeCommandTarget>());

        services.AddSingleton<ServeEventTarget>();
        services.AddSingleton<IEventTarget>(s => s.GetRequiredService<ServeEventTarget>());
        services.AddSingleton<IServeRequest<IpcRequest, IpcResponse>>(s => s.GetRequiredService<ServeEventTarget>());
        services.AddSingleton<IProvideServerInfo>(s => s.GetRequiredService<ServeEventTarget>());

        services.AddSingleton<ServeQueryTarget>();
        services.AddSingleton<IQueryTarget>(s => s.GetRequiredService<ServeQueryTarget>());
        services.AddSingleton<IServeRequest<IpcRequest, IpcResponse>>(s => s.GetRequiredService<ServeQueryTarget>());
        services.AddSingleton<IProvideServerInfo>(s => s.GetRequiredService<ServeQueryTarget>());

        // This call adds four IServeRequest registrations, and all of them are resolved together
        // as an IEnumerable and handed to the pipe server below.
        services.AddSingleton<IServeRequest<IpcRequest, IpcResponse>, ServeServerInformation>();
        // The server is built lazily from the stream pool under ServerNamePublic the first time
        // NamedPipeServer is resolved.
        services.AddSingleton<NamedPipeServer>(s => s.GetRequiredService<IServerStreamPool>()
            .GetPipeServer(settings.ServerNamePublic, s.GetRequiredService<IEnumerable<IServeRequest<IpcRequest, IpcResponse>>>()));

        return services;
    }

    public static IServiceCollection AddPipeClient(this IServiceCollection services, PipeClientSettings settings)
    {
        // The settings are validated before anything is added, and PipeLookup is written with its
        // full path because a namespace of the same name is imported.
        return services
            .ThrowMaybe(settings)
            .AddSingleton<IClientStreamPool, ClientStreamPool>()
            .AddSingleton<IPipeLookup>(_ => new Discovery.PipeLookup.PipeLookup(settings.PipeNamesObserved))
            .AddSingleton<IEventSource, EventSource>()
            .AddSingleton<IQuerySource, QuerySource>()
            .AddSingleton<ICommandSource, CommandSource>()
            .AddSingleton<IServerInfoDataCache, ServerInfoDataCache>();
    }

    public static IServiceCollection AddPipes(this IServiceCollection services,
        PipeServerSettings settingsServer, PipeClientSettings settingsClient)
    {
        // The read/write services are added before any settings are checked, so they are already
        // registered if server or client validation throws.
        return services
            .AddPipeReadWrite()
            .AddPipeServer(settingsServer)
            .AddPipeClient(settingsClient.WithServer(settingsServer))
            .AddSingleton<PipeHost>();
    }
}
