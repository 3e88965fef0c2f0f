using System.Security.Cryptography.X509Certificates;
using TordaRen.IpSec.Constants;
using TordaRen.Tunnel.Abstract;
using Microsoft.Extensions.Logging;

namespace TordaRen.Tunnel.Ipsec;

public sealed class IpsecTunnelConfiguration : TunnelConfiguration
{
    public required string LocalIdentity { get; init; }
    public required string EapPassword { get; init; }
    public X509Certificate2? CaCertificate { get; init; }

    /// <summary>
    /// The identity type is always Email and the final AUTH is always keyed by the EAP MSK for this
    /// configuration.
    /// </summary>
    public override Task<ITunnelTransport> CreateTransport(
        ILoggerFactory loggerFactory,
        CancellationToken ct) => IpsecTunnelTransport.Connect(
            ServerResolvedIp,
            ServerHost,
            LocalIdentity,
            EapPassword,
            IdType.Email,
            loggerFactory,
            IkeFinalAuthKeySource.EapMsk,
            CaCertificate,
            ct);
}
