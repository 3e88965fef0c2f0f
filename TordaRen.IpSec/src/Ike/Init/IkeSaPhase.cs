using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using TordaRen.IpSec.Constants;
using TordaRen.IpSec.Ike.Message;
using TordaRen.IpSec.Ike.Payloads;
using TordaRen.IpSec.Sockets;

namespace TordaRen.IpSec.Ike.Init;

/// <summary>
/// Result of completing an IKE_SA_INIT exchange.
/// Contains the initiator's SA_INIT context, built IKE SA, wire-format IKE bytes for IKE_AUTH,
/// and the NAT detection result.
/// </summary>
public class IkeSaPhase
{
    public IkeSaInit IkeSaInit { get; }
    public IkeSa IkeSa { get; }

    /// <summary>
    /// Raw IKE bytes (UDP payload only, no 4-byte Non-ESP marker) that we sent in IKE_SA_INIT.
    /// Used for SignedOctets (RFC 7296 §2.15) when computing the initiator's AUTH signature.
    /// </summary>
    public byte[] InitIkeMessage { get; }

    /// <summary>
    /// Wire-format bytes of the server's IKE_SA_INIT response.
    /// Used for SignedOctets when computing the responder's final AUTH signature.
    /// </summary>
    public byte[] ResponseIkeMessage { get; }

    /// <summary>True if NAT was detected — subsequent packets must be encapsulated in UDP/4500.</summary>
    public bool NatDetected { get; }

    private IkeSaPhase(
        IkeSaInit ikeSaInit,
        IkeSa ikeSa,
        byte[] initIkeMessage,
        byte[] responseIkeMessage,
        bool natDetected)
    {
        IkeSaInit = ikeSaInit;
        IkeSa = ikeSa;
        InitIkeMessage = initIkeMessage;
        ResponseIkeMessage = responseIkeMessage;
        NatDetected = natDetected;
    }

    /// <summary>
    /// Performs a complete IKE_SA_INIT exchange with the peer on UDP port 500 (Non-ESP IKE).
    /// Sends the initiator SA_INIT message (plain IKE, no ESP marker), receives the responder response.
    /// Handles anti-DDoS cookie retry automatically.
    /// </summary>
    public static async Task<IkeSaPhase> Create(
        IPAddress serverIp,
        ILogger log,
        CancellationToken ct)
    {
        // The socket is disposed when Create returns, so any later traffic needs its own socket.
        using var ikeSocket = new IkeUdpClient(serverIp, 500);

        // The bound local endpoint feeds the NAT_DETECTION_SOURCE_IP hash in the request and is
        // compared again when the response is checked.
        IPEndPoint localEp = (IPEndPoint)ikeSocket.Client.LocalEndPoint!;
        var saInit = new IkeSaInit();
        byte[]? cookie = null;
        int retransmitCount = 0;
        byte[] initIke;
        UdpReceiveResult res;

        // RFC 7296 §3: COOKIE restart and IKE retransmit are independent budgets.
        // Each loop iteration either restarts for a new cookie or consumes retransmit budget.
        while (true)
        {
            // initIke = raw IKE bytes without Non-ESP marker — used in BuildSignedOctets (RFC 7296 §2.15).
            initIke = saInit.BuildInitiation(localEp, ikeSocket.IpEndPoint, cookie).ToArray();
            await ikeSocket.SendAsync(initIke, ct);

            try
            {
                // The timeout grows with retransmitCount, and a new cookie resets the count to
                // zero, so every cookie round starts again from the shortest wait.
                TimeSpan timeout = IkeRetransmit.GetTimeout(retransmitCount);
                res = await ikeSocket.ReceiveWithTimeout(timeout, "SA_INIT resp", ct);
            }
            catch (TimeoutException) when (retransmitCount < 5)
            {
                // The filter lets the sixth timeout escape the loop, so one attempt plus at most
                // five retransmits are made before TimeoutException reaches the caller.
                log.LogDebug("IKE: SA_INIT retransmit {N}/{Max}", retransmitCount + 1, 5);
                retransmitCount++;
                continue;
            }

            // A COOKIE reply carries no keys, so the request is rebuilt with the cookie and sent
            // again; there is no limit on how many cookie rounds can happen.
            var cookieData = TryExtractNotifyData(res.Buffer, NotifyType.Cookie);
            if (cookieData == null) break;
            log.LogDebug("IKE: COOKIE challenge ({L} bytes) — retrying with cookie", cookieData.Length);
            cookie = cookieData;
            retransmitCount = 0;
        }

        // INVALID_KE_PAYLOAD arrived in response (RFC 7296 §2.7 / §3.10.1).
        // Group 14 is the only DH group offered — no runtime retry possible.
        if (TryExtractNotifyData(res.Buffer, NotifyType.InvalidKePayload) != null)
            throw new NotSupportedException(
                "Server rejected DH Group 14 (INVALID_KE_PAYLOAD). " +
                "No alternative DH groups are configured.");

        // Only a reply without a COOKIE notify gets here, and it may still be an
        // INVALID_KE_PAYLOAD error, which the check above turns into an exception first.
        var ikeSa = IkeSa.CreateFromRawResponse(saInit, res.Buffer);
        bool natDetected = CheckNatDetected(
            res.Buffer,
            saInit.SpiI,
            ikeSa.SpiResponse,
            localEp,
            res.RemoteEndPoint);

        // responseIke — used in BuildSignedOctets.
        byte[] responseIke = IkePacket.ToWirePacket(res.Buffer).ToArray();

        log.LogInformation("IKE: SA_INIT done. initMsgLen={L} natDetected={N}",
            initIke.Length, natDetected);

        // The exact bytes sent and received are kept because both AUTH values are computed over
        // them; re-serialising would change the signed octets.
        return new IkeSaPhase(saInit, ikeSa, initIke, responseIke, natDetected);
    }

    private static bool CheckNatDetected(
        ReadOnlySpan<byte> raw,
        ReadOnlySpan<byte> spiI,
        ReadOnlySpan<byte> spiR,
        IPEndPoint local,
        IPEndPoint observedRemote)
    {
        var ikePacket = ReceivedIkePacket.TryParse(raw);
        // If the reply cannot be parsed, NAT is reported as not detected rather than raising an
        // error.
        if (ikePacket is null) return false;

        return IkePayloadBuilder.CheckNatDetected(
            ikePacket.ParsePayloads().Payloads,
            spiI, spiR,
            local, observedRemote);
    }

    /// <summary>
    /// Parses the IKE response and extracts Notify data from the first Notify payload that matches
    /// the requested type. Returns null if no matching Notify payload is present.
    /// </summary>
    private static byte[]? TryExtractNotifyData(ReadOnlySpan<byte> raw, NotifyType type)
    {
        // If the packet does not parse, the result is null, the same as a packet with no matching
        // notify.
        var ikePacket = ReceivedIkePacket.TryParse(raw);
        if (ikePacket is null) return null;

        var parsed = ikePacket.ParsePayloads();
        foreach (var p in parsed.Payloads)
        {
            if (!p.IsNotify) continue;
            if (NotifyPayload.GetType(p.Data) != type) continue;
            var data = NotifyPayload.GetData(p.Data);
            return data.ToArray();
        }
        return null;
    }
}
