/*
 * Contract for a tunnel transport. Packets go out through SendAsync and come back from
 * ReceiveAsync, while the need to reconnect and a server-side closure surface as completing tasks.
 */
using System.Net;
using TordaRen.Wintun;

namespace TordaRen.Tunnel.Abstract;

public interface ITunnelTransport : IAsyncDisposable
{
    IPAddress AssignedIp { get; }
    IPAddress DnsServer { get; }

    Task SendAsync(SafePacketHandle ipPacket, CancellationToken ct);
    ValueTask<ReadOnlyMemory<byte>> ReceiveAsync(CancellationToken ct);

    Task<bool> TryMobikeUpdateAsync(IPAddress newLocalIp, CancellationToken ct);

    Task<TransportReconnectCause> ReconnectRequired { get; }
    Task ServerClosedConnection { get; }
}
