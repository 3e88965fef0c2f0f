using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;
using TordaRen.IpSec.Constants;
using TordaRen.IpSec.Ike.Auth;
using TordaRen.IpSec.Ike.Auth.Keys;
using TordaRen.IpSec.Ike.Init;
using TordaRen.IpSec.Ike.Message;
using TordaRen.IpSec.Ike.Payloads;
using TordaRen.IpSec.Sockets;

namespace TordaRen.IpSec.Ike.Session;

/// <summary>
/// One IKE SA with its CHILD_SA, as the initiator: IKE_SA_INIT, then IKE_AUTH with EAP, then the exchanges the
/// tunnel needs afterwards (INFORMATIONAL, CREATE_CHILD_SA, MOBIKE, Delete) on the NAT-T socket.
/// </summary>
public sealed class IkeSession : IIkeSession
{
    /// <summary>
    /// The lifetime this client assumes for a CHILD_SA; IKEv2 does not negotiate it, so the rekey schedule
    /// counts from it.
    /// </summary>
    public static TimeSpan ChildSaLifetime { get; } = TimeSpan.FromHours(1);

    private static readonly TimeSpan DeleteAckWait = TimeSpan.FromSeconds(1);
    private const int MaxMobikeAttempts = 3;

    private readonly IkeSaPhase _saPhase;
    private readonly IkeAuthPhase _authPhase;
    private readonly NegotiatedEspAlgorithms _esp;
    private readonly ILogger _logger;
    private uint _messageId;
    private int _skipGracefulClose;
    private int _disposed;

    private IkeSession(IkeSaPhase saPhase, IkeAuthPhase authPhase, ILogger logger)
    {
        _saPhase = saPhase;
        _authPhase = authPhase;
        _logger = logger;
        _messageId = authPhase.MessageId;

        var child = authPhase.AuthFinalResponse;
        _esp = child.NegotiatedEsp;
        ChildSaKeys = child.ChildSaKeys;
        ChildSaExpiryUtc = DateTime.UtcNow + ChildSaLifetime;
        // The engine reports a missing address or DNS server as empty.
        AssignedIp = child.AssignedIp!;
        DnsServer = child.DnsServer!;
    }

    public static async Task<IkeSession> CreateAsync(
        IPAddress serverIp, string serverHostname, string localIdentity, string eapPassword, IdType localIdentityType,
        ILogger logger, X509Certificate2? caCertificate, IkeFinalAuthKeySource finalAuthKeySource, CancellationToken ct)
    {
        var saPhase = await IkeSaPhase.Create(serverIp, logger, ct).ConfigureAwait(false);
        try
        {
            var authPhase = await IkeAuthPhase.Create(serverIp, saPhase, serverHostname, localIdentity, eapPassword,
                finalAuthKeySource, localIdentityType, caCertificate, logger, ct).ConfigureAwait(false);
            var session = new IkeSession(saPhase, authPhase, logger);
            logger.LogInformation("IKE: session up. ip={Ip} dns={Dns} nat={Nat} esp={Esp}",
                session.AssignedIp, session.DnsServer, session.NatDetected, session.ChildSaKeys.GetType().Name);
            return session;
        }
        catch
        {
            saPhase.IkeSa.Dispose();
            throw;
        }
    }

    public IPAddress AssignedIp { get; }
    public IPAddress DnsServer { get; }
    public DateTime ChildSaExpiryUtc { get; private set; }
    public bool NatDetected => _saPhase.NatDetected;
    public ChildSaKeys ChildSaKeys { get; private set; }
    public TunnelUdpClient TunnelSocket => _authPhase.TunnelSocket;

    private IkeSa IkeSa => _saPhase.IkeSa;

    public uint AllocateMessageId() => Interlocked.Increment(ref _messageId);

    public EncryptedMessage BuildInformationalResponse(uint messageId) =>
        IkeSa.BuildEncryptedMessage([], messageId, ExchangeType.Informational, IkeFlags.Initiator | IkeFlags.Response);

    public EncryptedMessage BuildInformationalRequest(uint messageId) =>
        IkeSa.BuildEncryptedMessage([], messageId, ExchangeType.Informational, IkeFlags.Initiator);

    public EncryptedMessage BuildDeleteChildSaRequest(uint messageId, byte[] inboundSpi) =>
        IkeSa.BuildEncryptedMessage([IkePayloadBuilder.BuildDeleteChildSa(inboundSpi)], messageId,
            ExchangeType.Informational, IkeFlags.Initiator);

    public EncryptedMessage BuildCreateChildSaErrorResponse(uint serverMsgId, NotifyType error) =>
        IkeSa.BuildEncryptedMessage([IkePayloadBuilder.BuildEmptyNotify(error)], serverMsgId,
            ExchangeType.CreateChildSa, IkeFlags.Initiator | IkeFlags.Response);

    public EncryptedMessage BuildCreateChildSaRequest(uint messageId, out byte[] newLocalSpi, out byte[] ni) =>
        _authPhase.AuthInit.BuildCreateChildSaRequest(messageId, ChildSaKeys.LocalSpi, out newLocalSpi, out ni, _esp);

    public void ParseCreateChildSaResponse(ReadOnlySpan<byte> rawResponse, byte[] newLocalSpi, byte[] ni) =>
        CommitRekey(IkeSa.ParseChildSa(rawResponse, newLocalSpi, ni));

    public CreateChildSaKind ClassifyCreateChildSaRequest(ReadOnlySpan<byte> rawRequest)
    {
        var (kind, decoded) = TryDecrypt(rawRequest);
        if (decoded is null)
            return kind switch
            {
                InformationalKind.Fragmented => CreateChildSaKind.Fragmented,
                InformationalKind.Unauthenticated => CreateChildSaKind.Unauthenticated,
                _ => CreateChildSaKind.Unparseable
            };

        var sa = decoded.Find(PayloadType.Sa);
        if (sa is null)
            return CreateChildSaKind.Unparseable;
        if (SaPayloadReader.ContainsProtocol(sa.Data, ProtocolId.Ike))
            return CreateChildSaKind.IkeSaRekey;
        if (!decoded.Payloads.Any(p => p.IsNotify && NotifyPayload.GetType(p.Data) == NotifyType.RekeySa))
            return CreateChildSaKind.ChildSaNoRekeyOption;
        return decoded.Find(PayloadType.Ke) is null ? CreateChildSaKind.ChildSaRekey : CreateChildSaKind.Dh;
    }

    public EncryptedMessage BuildCreateChildSaRekeyResponse(ReadOnlySpan<byte> rawRequest, uint serverMsgId, out ChildSaKeys newKeys)
    {
        var newLocalSpi = RandomNumberGenerator.GetBytes(4);
        var nr = RandomNumberGenerator.GetBytes(32);
        // The server names the SA it rekeys by the SPI it receives on, which is this side's outbound SPI.
        newKeys = IkeSa.ParseChildSaRekeyRequest(rawRequest, newLocalSpi, nr, ChildSaKeys.RemoteSpi,
            out var negotiated, out var localDhPublicKey);

        var payloads = new List<IkePayload>
        {
            negotiated.BuildRekeyProposal(newLocalSpi),
            PayloadExt.ToPayload(PayloadType.Nonce, nr),
        };
        if (localDhPublicKey is not null)
            payloads.Add(PayloadExt.ToPayload(PayloadType.Ke, KePayload.Build((ushort)Algos.Dh.DhGroup.Modp2048, localDhPublicKey)));
        payloads.Add(IkePayloadBuilder.BuildTsi());
        payloads.Add(IkePayloadBuilder.BuildTsr());

        return IkeSa.BuildEncryptedMessage(payloads, serverMsgId, ExchangeType.CreateChildSa, IkeFlags.Initiator | IkeFlags.Response);
    }

    public void CommitRekey(ChildSaKeys newKeys)
    {
        ChildSaKeys = newKeys;
        ChildSaExpiryUtc = DateTime.UtcNow + ChildSaLifetime;
    }

    public InformationalContent ParseInformational(ReadOnlySpan<byte> rawRequest)
    {
        var (kind, decoded) = TryDecrypt(rawRequest);
        if (decoded is null)
            return new InformationalContent(kind);

        var delete = decoded.Find(PayloadType.Delete);
        if (delete is null || delete.Data.Length < 4)
            return new InformationalContent(InformationalKind.Dpd);

        // Delete payload: Protocol ID, SPI size, number of SPIs, then the SPIs (RFC 7296 §3.11).
        var protocol = (ProtocolId)delete.Data[0];
        var spiSize = delete.Data[1];
        if (protocol == ProtocolId.Ike)
            return new InformationalContent(InformationalKind.IkeSaDelete);
        if (protocol == ProtocolId.Esp && spiSize > 0 && delete.Data.Length >= 4 + spiSize)
            return new InformationalContent(InformationalKind.ChildSaDelete, delete.Data[4..(4 + spiSize)]);
        return new InformationalContent(InformationalKind.Dpd);
    }

    public async Task<bool> UpdateSaAddressesAsync(IPAddress newLocalIp, CancellationToken ct)
    {
        var messageId = AllocateMessageId();
        var port = ((IPEndPoint)TunnelSocket.Client.LocalEndPoint!).Port;
        var request = IkeSa.BuildEncryptedMessage(
        [
            IkePayloadBuilder.BuildEmptyNotify(NotifyType.UpdateSaAddresses),
            IkePayloadBuilder.BuildNatNotify(IkeSa.SpiI, NotifyType.NatDetectionSourceIp, new IPEndPoint(newLocalIp, port), IkeSa.SpiResponse),
            IkePayloadBuilder.BuildNatNotify(IkeSa.SpiI, NotifyType.NatDetectionDestinationIp, TunnelSocket.IpEndPoint, IkeSa.SpiResponse),
        ], messageId, ExchangeType.Informational, IkeFlags.Initiator);

        for (var attempt = 0; attempt < MaxMobikeAttempts; attempt++)
        {
            await TunnelSocket.SendIke(request.Data, ct).ConfigureAwait(false);
            try
            {
                var response = await ReceiveResponse(messageId, IkeRetransmit.GetTimeout(attempt), ct).ConfigureAwait(false);
                response.ThrowOnFatalNotify("UPDATE_SA_ADDRESSES");
                _logger.LogInformation("IKE: MOBIKE address update to {Ip} accepted", newLocalIp);
                return true;
            }
            catch (TimeoutException)
            {
                _logger.LogDebug("IKE: MOBIKE MsgID={Id} retransmit {N}", messageId, attempt + 1);
            }
            catch (Exception ex) when (ex is InvalidDataException or CryptographicException)
            {
                _logger.LogWarning(ex, "IKE: MOBIKE address update refused");
                return false;
            }
        }

        return false;
    }

    public void SkipGracefulClose() => Interlocked.Exchange(ref _skipGracefulClose, 1);

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
            return;

        if (Volatile.Read(ref _skipGracefulClose) == 0)
        {
            try
            {
                // Best effort: tell the server the IKE SA (and with it the CHILD_SA) is gone.
                var messageId = AllocateMessageId();
                var delete = IkeSa.BuildEncryptedMessage([IkePayloadBuilder.BuildDeleteIkeSa()], messageId,
                    ExchangeType.Informational, IkeFlags.Initiator);
                await TunnelSocket.SendIke(delete.Data, CancellationToken.None).ConfigureAwait(false);
                await ReceiveResponse(messageId, DeleteAckWait, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "IKE: delete of the IKE SA was not acknowledged");
            }
        }

        TunnelSocket.Dispose();
        IkeSa.Dispose();
    }

    /// <summary>
    /// Reads the socket until the response to <paramref name="messageId"/> arrives; other datagrams are skipped.
    /// </summary>
    private async Task<DecodedIkeMessage> ReceiveResponse(uint messageId, TimeSpan timeout, CancellationToken ct)
    {
        var accumulator = new IkeFragmentAccumulator();
        while (true)
        {
            var received = await TunnelSocket.ReceiveWithTimeout(timeout, $"MsgID={messageId}", ct).ConfigureAwait(false);
            if (!IkePacket.StartsWithNonEspMarker(received.Buffer))
                continue;
            var packet = ReceivedIkePacket.TryParseResponseFor(received.Buffer, messageId);
            if (packet?.GetDecodedMessage(IkeSa, accumulator) is { } decoded)
                return decoded;
        }
    }

    private (InformationalKind Kind, DecodedIkeMessage? Message) TryDecrypt(ReadOnlySpan<byte> raw)
    {
        try
        {
            var packet = ReceivedIkePacket.TryParse(raw);
            if (packet is null)
                return (InformationalKind.Unauthenticated, null);
            if (packet.Header.NextPayload == PayloadType.Skf)
                return (InformationalKind.Fragmented, null);
            return (InformationalKind.Dpd, packet.DecryptSk(IkeSa));
        }
        catch (Exception ex) when (ex is CryptographicException or InvalidDataException)
        {
            _logger.LogWarning("IKE: inbound request could not be authenticated: {Reason}", ex.Message);
            return (InformationalKind.Unauthenticated, null);
        }
    }
}
