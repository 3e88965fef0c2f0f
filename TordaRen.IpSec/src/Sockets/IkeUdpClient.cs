using System.Net;
using System.Net.Sockets;

namespace TordaRen.IpSec.Sockets;

/// <summary>
/// A UDP socket connected to the IKE port of one server, so its local endpoint is the real source address
/// the NAT detection hashes need.
/// </summary>
public class IkeUdpClient : UdpClient
{
    public IkeUdpClient(IPAddress serverIp, int port) : base(serverIp.AddressFamily)
    {
        IpEndPoint = new IPEndPoint(serverIp, port);
        Connect(IpEndPoint);
    }

    /// <summary>The server endpoint this socket is connected to.</summary>
    public IPEndPoint IpEndPoint { get; }

    /// <summary>
    /// The next datagram, or <see cref="TimeoutException"/> when none arrives within <paramref name="timeout"/>.
    /// </summary>
    public async Task<UdpReceiveResult> ReceiveWithTimeout(TimeSpan timeout, string context, CancellationToken ct)
    {
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(timeout);
        try
        {
            return await ReceiveAsync(timeoutCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException($"IKE: no datagram for {context} within {timeout.TotalMilliseconds:0} ms");
        }
    }
}
