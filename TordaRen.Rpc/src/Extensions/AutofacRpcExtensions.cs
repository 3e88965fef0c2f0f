using TordaRen.Rpc.Client;
using TordaRen.Rpc.Contract.Encryption;
using TordaRen.Rpc.Contract.Pipes.ReadWrite;
using TordaRen.Rpc.Handshake;
using TordaRen.Rpc.Handshake.Interfaces;
using TordaRen.Rpc.Hosting;
using Autofac;
using Autofac.Builder;
using Microsoft.Extensions.Logging;

namespace TordaRen.Rpc.Extensions;

/// <summary>
/// Autofac DI registration helpers for TordaRen.Rpc. The RPC layer participates in
/// the host's Autofac container.
/// </summary>
public static class AutofacRpcExtensions
{
    /// <summary>
    /// Register the RPC handshake transport, the server-side
    /// <see cref="RpcHandshakeServer"/> and the client-side handshake. The
    /// <see cref="IKeyStorage"/> is expected to be registered separately.
    /// </summary>
    public static void RegisterRpcHandshakeTransport(this ContainerBuilder builder)
    {
        // IfNotRegistered keeps a host's own handshake server; this default uses the default
        // allowed SIDs, which it also grants on private pipes.
        builder
            .Register(c  => new RpcHandshakeServer(
                c.Resolve<IKeyStorage>(),
                c.Resolve<IPublicReadWrite>(),
                RpcServerOptions.DefaultAllowedSids(),
                c.Resolve<ILogger<RpcHandshakeServer>>()))
            .As<IRpcHandshakeServer>()
            .SingleInstance()
            .IfNotRegistered(typeof(IRpcHandshakeServer));

        builder
            .Register(c => new RpcHandshakeClient(
                c.Resolve<IKeyStorage>(),
                c.Resolve<IPublicReadWrite>(),
                c.Resolve<IRpcHandshakeTransport>()))
            .As<IRpcHandshakeClient>()
            .SingleInstance()
            .IfNotRegistered(typeof(IRpcHandshakeClient));
        
        // Registered with no IfNotRegistered guard, so calling this twice adds it twice;
        // AsImplementedInterfaces exposes it as IRpcHandshakeTransport for the client factory
        // above.
        builder
            .RegisterType<RpcHandshakeTransport>()
            .AsImplementedInterfaces()
            .SingleInstance();
    }

    /// <summary>
    /// Register an RPC server implementation as its concrete type AND as the
    /// contract interface.
    /// </summary>
    public static void RegisterRpcEndpoint<TContract, TImpl>(this ContainerBuilder builder)
        where TContract : class
        where TImpl : class, TContract
    {
        // Both registrations share one instance, so resolving the concrete type and the contract
        // gives the same object.
        builder.RegisterType<TImpl>().AsSelf().As<TContract>().SingleInstance();
    }

    /// <summary>
    /// Register the handshake transport, the RPC client and its
    /// <see cref="RpcClientOptions"/> for the given pipe name.
    /// </summary>
    public static void RegisterRpcClient(this ContainerBuilder builder, string pipeName)
    {
        ArgumentException.ThrowIfNullOrEmpty(pipeName);

        // The client depends on the handshake registrations, so they are added here as well.
        builder.RegisterRpcHandshakeTransport();
        builder.Register(_ => new RpcClientOptions(pipeName)).AsSelf().SingleInstance();
        builder.RegisterType<RpcClient>().AsSelf().SingleInstance();
    }

    /// <summary>
    /// Register a client-side RPC contract as a dispatch-proxy
    /// <see cref="RpcLazyContractInterceptor{TContract}"/>.
    /// </summary>
    public static void RegisterRpcContract<TContract>(this ContainerBuilder builder) where TContract : class
    {
        // The proxy is created once and holds the single RpcClient; the lazy interceptor can
        // resolve before any connection exists.
        builder.Register(c => RpcLazyContractInterceptor<TContract>.Create(c.Resolve<RpcClient>()))
            .As<TContract>()
            .SingleInstance();
    }
}
