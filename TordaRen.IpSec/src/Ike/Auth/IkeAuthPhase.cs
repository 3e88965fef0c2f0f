/*
 * Authenticates the client to an IKE server after IKE_SA_INIT. Create sends the first IKE_AUTH
 * request with message ID 1 and, when a CA is given, checks the server certificate. It then runs
 * the EAP-MSCHAPv2 rounds, sends the final AUTH request keyed with the MSK, and builds the child
 * SA from the reply. Every request goes through a retransmit loop that waits for an encrypted,
 * possibly fragmented response carrying the expected message ID. That ID is threaded through each
 * step and incremented once per request. The UDP socket made here passes to the returned phase, or
 * is disposed if a step throws.
 */
using System.Net;
using TordaRen.IpSec.Constants;
using TordaRen.IpSec.Ike.Auth.EapMsChapV2;
using TordaRen.IpSec.Ike.Init;
using TordaRen.IpSec.Ike.Message;
using TordaRen.IpSec.Ike.Payloads;
using TordaRen.IpSec.Sockets;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;

namespace TordaRen.IpSec.Ike.Auth;

// Manages the IKE_SA_INIT → IKE_AUTH handshake layer.
// Responsible only for authentication.
internal sealed class IkeAuthPhase
{
    /// <summary>
    /// Counts retries after the first send, so a request goes out at most six times before the last
    /// TimeoutException reaches the caller.
    /// </summary>
    private const int MaxRetransmits = 5;

    public TunnelUdpClient TunnelSocket { get; }
    public IkeAuthInit AuthInit { get; }
    public IkeChildSa AuthFinalResponse { get; }
    public uint MessageId { get; }

    private IkeAuthPhase(TunnelUdpClient tunnelSocket, IkeAuthInit authInit,
        IkeChildSa authFinalResponse, uint messageId)
    {
        TunnelSocket = tunnelSocket;
        AuthInit = authInit;
        AuthFinalResponse = authFinalResponse;
        MessageId = messageId;
    }

    // Runs IKE_AUTH first round-trip, EAP-MSCHAPv2 negotiation, and final AUTH.
    // On success returns the phase with the established IKE SA and child SA parameters.
    public static async Task<IkeAuthPhase> Create(
        IPAddress serverIp, IkeSaPhase saPhase, 
        string serverHostname,
        string username, string password,
        IkeFinalAuthKeySource finalAuthKeySource, IdType idType,
        X509Certificate2? caCertificate, ILogger log, CancellationToken ct)
    {
        // On success the returned phase owns this socket. The catch below disposes it on any
        // failure, cancellation included, and rethrows.
        var tunnelSocket = new TunnelUdpClient(serverIp);
        try
        {
            var authInit = new IkeAuthInit(saPhase.IkeSaInit, saPhase.IkeSa, username, idType);

            var firstFragments = authInit.BuildFirstAuthFragments();
            log.LogInformation("IKE_AUTH #1: {Count} packet(s), sizes=[{Sizes}]",
                firstFragments.Count, string.Join(",", firstFragments.Select(p => p.Length)));
            var firstPacketOfFirstRound = IkeAuthParser.ParseFirstAuthResponse(
                await SendFragmentsAndReceive(tunnelSocket, firstFragments, saPhase.IkeSa,
                    expectedMessageId: 1, log, ct));
            var firstEapPacket = firstPacketOfFirstRound.EapPacket;
            var serverCert = firstPacketOfFirstRound.ServerCert;
            var idr = firstPacketOfFirstRound.ServerIdr;
            // With no CA the certificate is not checked. The check runs before
            // RunEapExchangeAsync, so if it fails no MSCHAPv2 response is sent.
            if (caCertificate != null)
                ValidateServerCertificate(serverCert, serverHostname, caCertificate);

            // Example: the server sends Identity, Challenge, MSCHAPv2 Success and then EAP
            // Success. The replies use IDs 2, 3 and 4, this returns 4, and the final AUTH below
            // uses 5.
            var (messageId, msk) = await RunEapExchangeAsync(tunnelSocket, saPhase.IkeSa,
                username, password,
                firstEapPacket, 1, log, ct);

            var finalAuth = new IkeAuthFinal(finalAuthKeySource, saPhase.InitIkeMessage, saPhase.ResponseIkeMessage,
                saPhase.IkeSaInit.Ni, authInit, saPhase.IkeSa);
            var finalReq = finalAuth.BuildFinalAuth(++messageId, msk);
            var finalResponse = await SendAndReceive(tunnelSocket, finalReq.Data, saPhase.IkeSa,
                messageId, log, ct);

            // Parsing the reply first turns an error notify such as AUTHENTICATION_FAILED into an
            // exception before the server's AUTH payload is checked.
            var authFinalResponse = IkeChildSa.CreateFromFinalAuthResponse(username,
                authInit.LocalSpi, saPhase.IkeSaInit, saPhase.IkeSa, finalResponse)
                ?? throw new InvalidOperationException("Server did not return CHILD_SA — final AUTH response incomplete");

            // The server's AUTH is checked with the IDr from the first response and the same MSK
            // that keyed the final request.
            finalAuth.VerifyResponderAuth(msk, idr,
                IkeAuthParser.ParseAuthData(finalResponse));

            return new IkeAuthPhase(tunnelSocket, authInit, authFinalResponse, messageId);
        }
        catch
        {
            tunnelSocket.Dispose();
            throw;
        }
    }

    // Runs the EAP exchange: [Identity → MSCHAPv2] + Success, ACK IKE_AUTH after each round.
    private static async Task<(uint MessageId, byte[] Msk)> RunEapExchangeAsync(
        TunnelUdpClient tunnelSocket, IkeSa ikeSa,
        string username, string password,
        byte[] firstEapPacket, uint messageId, ILogger log, CancellationToken ct)
    {
        var eap = new EapMsChapV2Session(username, password);
        var currentEapPacket = firstEapPacket;

        while (true)
        {
            log.LogDebug("EAP: processing code={C} len={L}",
                currentEapPacket.Length > 0 ? (int)currentEapPacket[0] : 0, currentEapPacket.Length);

            // Code 3 is EAP Success. Handling it here ends the loop without sending anything,
            // after the MSK is derived from the finished handshake.
            if (currentEapPacket.Length > 0 && currentEapPacket[0] == 3) // EAP Success
            {
                eap.EnsureMskDerived();
                log.LogInformation("EAP: Success — MSK ready ({L} bytes)", eap.Msk.Length);
                break;
            }

            var nextEap = eap.Process(currentEapPacket.AsSpan());

            // Null also comes from a packet shorter than four bytes. That includes the empty array
            // ParseEapRound returns when a reply has no EAP payload, and the MSK check below then
            // decides the outcome.
            if (nextEap == null)
                break; // EAP Success or no response needed

            var eapMsg = Message.PayloadExt.ToPayload(PayloadType.Eap, nextEap);
            // Each EAP reply travels in its own IKE_AUTH request with the next message ID, and the
            // server's answer supplies the next EAP packet.
            var req = ikeSa.BuildEncryptedMessage([eapMsg], ++messageId,
                ExchangeType.IkeAuth, IkeFlags.Initiator);
            currentEapPacket = IkeAuthParser.ParseEapRound(
                await SendAndReceive(tunnelSocket, req.Data, ikeSa, messageId, log, ct));
        }

        // Leaving the loop does not by itself show success, so an empty MSK is treated as failed
        // authentication.
        if (eap.Msk.Length == 0)
            throw new AuthenticationException("EAP-MSCHAPv2 did not produce an MSK — authentication failed");

        return (messageId, eap.Msk);
    }

    // Validates server certificate against CA cert and hostname.
    private static void ValidateServerCertificate(byte[]? certDer, string hostname, X509Certificate2 caCert)
    {
        if (certDer is null)
            throw new AuthenticationException("Server did not provide a certificate in IKE_AUTH response");

        using var serverCert = new X509Certificate2(certDer);
        using var chain = new X509Chain();
        // Revocation is not consulted. The chain only has to lead to the supplied CA.
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        // Trust ONLY this CA — no OS store fallback
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(caCert);
        var isValid = chain.Build(serverCert);
        if (!isValid)
            throw new AuthenticationException(
                "Server certificate chain validation failed: " + chain.ChainStatus[0].StatusInformation.Trim());

        // If connecting by IP address, skip hostname check
        if (IPAddress.TryParse(hostname, out _))
            return;

        // The first DNS name reported by GetNameInfo is compared, then every SAN DNS entry.
        var serverCn = serverCert.GetNameInfo(X509NameType.DnsName, forIssuer: false);
        var sanNames = serverCert.Extensions
            .Where(e => e.Oid?.Value == "2.5.29.17")
            .SelectMany(e => new X509SubjectAlternativeNameExtension(e.RawData, e.Critical).EnumerateDnsNames());
        // Either the subject DNS name or any SAN entry may match, but the error message shows only
        // the subject name.
        if (!HostnameMatchesSan(hostname, serverCn) && !sanNames.Any(n => HostnameMatchesSan(hostname, n)))
            throw new AuthenticationException($"Server certificate hostname mismatch: expected '{hostname}', got '{serverCn}'");
    }

    // Matches a connect hostname against a single certificate SAN entry.
    private static bool HostnameMatchesSan(string hostname, string san)
    {
        // Not a wildcard - plain compare (case-insensitive).
        if (!san.StartsWith("*.", StringComparison.Ordinal))
            return san.Equals(hostname, StringComparison.OrdinalIgnoreCase);
        
        // Example with san "*.example.com": "vpn.example.com" leaves lead label "vpn" and matches,
        // while "a.b.example.com" leaves "a.b" and fails. "example.com" fails the EndsWith test
        // because the suffix keeps its dot, and ".example.com" leaves an empty label and fails.
        var suffix = san[1..]; // ".contoso.com"
        if (!hostname.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            return false;
        
        // All characters before the suffix are the single wildcard label (no additional dots).
        var leadLabel = hostname[..^suffix.Length];
        return leadLabel.Length > 0 && !leadLabel.Contains('.');
    }

    // Send a message requiring an IKE response (not EAP challenges).
    // Retransmits on timeout.
    private static async Task<DecodedIkeMessage> SendAndReceive(TunnelUdpClient tunnelSocket, byte[] message,
        IkeSa ikeSa, uint expectedMessageId, ILogger log, CancellationToken ct)
    {
        // The loop has no bound of its own. The exception filter ends it by letting the
        // TimeoutException of attempt 5 propagate. Each attempt resends the whole message and
        // waits for as long as IkeRetransmit gives for that attempt number.
        for (var attempt = 0; ; attempt++)
        {
            await tunnelSocket.SendIkeNatAssert(message, ct);
            try
            {
                return await ReceiveDecryptFragmented(tunnelSocket, ikeSa, expectedMessageId,
                    IkeRetransmit.GetTimeout(attempt), ct);
            }
            catch (TimeoutException) when (attempt < MaxRetransmits)
            {
                log.LogDebug("IKE: AUTH MsgID={Id} retransmit {N}/{Max}",
                    expectedMessageId, attempt + 1, MaxRetransmits);
            }
        }
    }

    // Same as SendAndReceive, but sends multiple UDP datagrams (fragmentation).
    private static async Task<DecodedIkeMessage> SendFragmentsAndReceive(TunnelUdpClient tunnelSocket,
        IReadOnlyList<byte[]> fragments, IkeSa ikeSa, uint expectedMessageId, ILogger log, CancellationToken ct)
    {
        for (var attempt = 0; ; attempt++)
        {
            // Every attempt resends all fragments, not just missing ones.
            foreach (var frag in fragments)
                await tunnelSocket.SendIkeNatAssert(frag, ct);
            try
            {
                return await ReceiveDecryptFragmented(tunnelSocket, ikeSa, expectedMessageId,
                    IkeRetransmit.GetTimeout(attempt), ct);
            }
            catch (TimeoutException) when (attempt < MaxRetransmits)
            {
                log.LogDebug("IKE: AUTH MsgID={Id} retransmit {N}/{Max} (fragmented)",
                    expectedMessageId, attempt + 1, MaxRetransmits);
            }
        }
    }

    // Receives UDP packets until a complete (possibly fragmented) response arrives, then decrypts.
    // Packets that are not the expected response are skipped.
    private static async Task<DecodedIkeMessage> ReceiveDecryptFragmented(
        TunnelUdpClient tunnelSocket, IkeSa ikeSa, uint expectedMessageId, TimeSpan timeout, CancellationToken ct)
    {
        // Each call gets a new accumulator, so fragments gathered during a timed-out attempt are
        // dropped and the reply must be collected again.
        var accumulator = new IkeFragmentAccumulator();
        while (true)
        {
            // Each receive gets the full timeout, so stray packets keep the wait going.
            var r = await tunnelSocket.ReceiveWithTimeout(timeout, $"MsgID={expectedMessageId}", ct);
            // Datagrams that are not a response with the expected message ID come back as null and
            // are skipped.
            var packet = ReceivedIkePacket.TryParseResponseFor(r.Buffer, expectedMessageId, IkeFlags.Response);
            if (packet == null)
                continue;
            // A null result keeps the loop receiving, which is how the accumulator collects
            // fragments until the message can be decoded.
            var decoded = packet.GetDecodedMessage(ikeSa, accumulator);
            if (decoded != null)
                return decoded;
        }
    }

}
