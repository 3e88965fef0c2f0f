using System.Net;
using TordaRen.IpSec.Ike.Message;

namespace TordaRen.IpSec.Sockets;

/// <summary>
/// The NAT-T socket to the server's port 4500 (RFC 3948): IKE goes out behind the four-byte non-ESP marker,
/// ESP and the one-byte keepalive go out as they are.
/// </summary>
public sealed class TunnelUdpClient(IPAddress serverIp) : IkeUdpClient(serverIp, NatTraversalPort)
{
    public const int NatTraversalPort = 4500;

    public async Task SendIke(byte[] ikePacket, CancellationToken ct)
    {
        var datagram = new byte[IkePacket.NonEspMarkerSize + ikePacket.Length];
        ikePacket.CopyTo(datagram, IkePacket.NonEspMarkerSize);
        await SendAsync(datagram, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// As <see cref="SendIke"/>, after checking the packet is a bare IKE message whose ICV covers the right octets.
    /// </summary>
    public Task SendIkeNatAssert(byte[] ikePacket, CancellationToken ct)
    {
        IkePacket.AssertReadyForNatTSend(ikePacket);
        return SendIke(ikePacket, ct);
    }
}
