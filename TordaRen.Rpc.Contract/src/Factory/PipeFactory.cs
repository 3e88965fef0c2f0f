/*
 * Builds client-side pipe objects from a service provider, caching one stream pool per logger
 * factory and assembling event sources from a pipe lookup, that pool and a server info cache.
 */
using TordaRen.Rpc.Contract.Client;
using TordaRen.Rpc.Contract.Discovery.PipeLookup;
using TordaRen.Rpc.Contract.Encryption;
using TordaRen.Rpc.Contract.Pipes;
using TordaRen.Rpc.Contract.Pipes.ReadWrite;
using TordaRen.Rpc.Contract.PipeSub;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using TordaRen.Rpc.Contract.Server;

namespace TordaRen.Rpc.Contract.Factory;

public static class PipeFactory
{
    /// <summary>
    /// The cache is keyed only by logger factory, so the first service provider used with a given
    /// factory supplies the pool's services, and later calls with another provider get that same
    /// pool.
    /// </summary>
    public static IClientStreamPool GetPipeClientStreamPool(this IServiceProvider serviceProvider, ILoggerFactory loggerFactory)
        => _clientStreamPoolProviderSet.GetOrAdd(loggerFactory, logFac => new ClientStreamPool(serviceProvider.GetRequiredService<IKeyStorage>(), serviceProvider.GetRequiredService<IPublicReadWrite>(), serviceProvider.GetRequiredService<IPrivateReadWrite>(), logFac));

    /// <summary>
    /// With no targetPipes, the registered IPipeLookup is used; otherwise only the named pipes are
    /// looked up. Both pool arguments resolve to the same cached instance.
    /// </summary>
    public static IEventSource GetEventSource(this IServiceProvider serviceProvider, ILoggerFactory loggerFactory, params PipePublicName[] targetPipes)
        => new EventSource(targetPipes.Length == 0 ? serviceProvider.GetRequiredService<IPipeLookup>() : new PipeLookup(targetPipes),
            serviceProvider.GetPipeClientStreamPool(loggerFactory),
            new ServerInfoDataCache(serviceProvider.GetPipeClientStreamPool(loggerFactory),
            loggerFactory.CreateLogger<ServerInfoDataCache>()),
            loggerFactory.CreateLogger<EventSource>());

    private static readonly ConcurrentDictionary<ILoggerFactory, Client.ClientStreamPool> _clientStreamPoolProviderSet = new();
    private static readonly ConcurrentDictionary<ILoggerFactory, Server.ServerStreamPool> _serverStreamPoolProviderSet = new();
}
