using Autofac;
using TordaRen.Rpc.Contract.Encryption;
using TordaRen.Rpc.Contract.Pipes.ReadWrite;
using TordaRen.Rpc.Extensions;
using TordaRen.Rpc.Hosting;

namespace TordaRen.Rpc.Configuration;

/// <summary>
/// What both ends of the RPC pipes need: the key store and the certificates it trusts, the handshake's
/// public read/write, the handshake itself and the hosting fleet built from the registered segments.
/// </summary>
public sealed class RpcModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<CertificateHashStorage>().As<ICertificateHashStorage>().SingleInstance();
        builder.RegisterType<KeyStorage>().As<IKeyStorage>().SingleInstance();
        builder.RegisterType<PublicReadWrite>().As<IPublicReadWrite>().SingleInstance();
        builder.RegisterRpcHandshakeTransport();
        builder.RegisterType<RpcHostingFleet>().AsSelf().SingleInstance();
    }
}
