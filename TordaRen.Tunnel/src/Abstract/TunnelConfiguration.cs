/*
 * Base settings for a tunnel connection with a fixed 1280-byte MTU. Each subclass builds its own
 * transport from these settings in CreateTransport.
 */
using Microsoft.Extensions.Logging;

namespace TordaRen.Tunnel.Abstract;

public abstract class TunnelConfiguration
{
    public static int Mtu => 1280;

    public required string ServerHost { get; init; }
    public required System.Net.IPAddress ServerResolvedIp { get; init; }
    public required string AdapterName { get; init; }

    public abstract Task<ITunnelTransport> CreateTransport(ILoggerFactory loggerFactory, CancellationToken ct);
}
