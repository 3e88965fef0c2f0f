/*
 * Sorts one received IKE datagram into an IkeInboundMessage for the caller. Responses go by
 * message ID to the request/response manager. INFORMATIONAL requests get an acknowledgement
 * started at once and are then sorted by their parsed content. CREATE_CHILD_SA requests are sorted
 * by the session's classifier, and every other exchange is dropped. Reconnect, teardown and rekey
 * decisions stay with the caller, which acts on the returned record.
 */
using TordaRen.IpSec.Constants;
using TordaRen.IpSec.Ike.Message;
using TordaRen.IpSec.Ike.Session;
using TordaRen.IpSec.Sockets;

using Microsoft.Extensions.Logging;

namespace TordaRen.Tunnel.Ipsec;

internal sealed class IkeInboundParser
{
    private readonly IIkeSession _ike;
    private readonly TunnelUdpClient _tunnelSocket;
    private readonly IkeRequestResponseManager _ikeResponseManager;
    private readonly ILogger _logger;

    public IkeInboundParser(
        IIkeSession ike,
        TunnelUdpClient tunnelSocket,
        IkeRequestResponseManager ikeResponseManager,
        ILogger logger)
    {
        _ike = ike;
        _tunnelSocket = tunnelSocket;
        _ikeResponseManager = ikeResponseManager;
        _logger = logger;
    }

    public IkeInboundMessage Parse(byte[] data, bool childSaRekeyInProgress, Action onIkeSaDeleteDetected, CancellationToken ct)
    {
        // The first 4 bytes are skipped before parsing, so 32 leaves at least 28 for the fixed IKE
        // header; a 20-byte datagram, for example, is dropped here before the header parser runs.
        if (data.Length < 32)
        {
            _logger.LogDebug("IPsec: IKE datagram too short ({L}B) — discarded", data.Length);
            return new IkeInboundMessage.Ignored();
        }

        // This slice shares the caller's array, and the same slice is what response matching and
        // informational parsing see.
        var ikeData = data.AsMemory(4);

        IkeHeader hdr;
        // Only InvalidDataException counts as a malformed header; any other exception from the
        // header parser reaches the caller.
        try
        {
            hdr = IkeHeader.Parse(ikeData.Span);
        }
        catch (InvalidDataException ex)
        {
            _logger.LogDebug("IPsec: invalid IKE header — discarded: {M}", ex.Message);
            return new IkeInboundMessage.Ignored();
        }

        bool isResponse = (hdr.Flags & IkeFlags.Response) != 0;
        if (isResponse)
        {
            // A response counts as delivered only when its message ID matches the one request
            // currently awaited; a late reply whose ID no longer matches falls through as
            // unsolicited.
            if (_ikeResponseManager.TryComplete(hdr.MessageId, ikeData))
            {
                return new IkeInboundMessage.ResponseDelivered();
            }

            _logger.LogWarning("IPsec: unsolicited IKE response ExchangeType={E} MsgID={M} — discarded",
                hdr.Exchange, hdr.MessageId);
            return new IkeInboundMessage.Ignored();
        }

        if ((ExchangeType)hdr.Exchange is ExchangeType.Informational)
        {
            _logger.LogInformation("IPsec: IKE INFORMATIONAL request MsgID={M} — sending ACK", hdr.MessageId);
            // The acknowledgement is started before the content is parsed and is not awaited, so
            // every INFORMATIONAL request gets a reply, fragmented and unauthenticated ones
            // included; SendDpdAckAsync catches its own failures, so the discarded task does not
            // fault.
            _ = SendDpdAckAsync(hdr.MessageId, ct);
            var content = _ike.ParseInformational(ikeData.Span);
            switch (content.Kind)
            {
                case InformationalKind.IkeSaDelete:
                    // The callback runs before the rekey check, so it fires on both IKE SA delete
                    // paths.
                    onIkeSaDeleteDetected();
                    // DuringRekey lets the caller tell a delete that interrupted a rekey, which
                    // leads to a reconnect, from a plain server delete, which leads to a clean
                    // disconnect.
                    if (childSaRekeyInProgress)
                    {
                        _logger.LogWarning("IPsec: server sent IKE SA DELETE (MsgID={M}) during a rekey — reconnecting", hdr.MessageId);
                        return new IkeInboundMessage.IkeSaDeleteReceived(DuringRekey: true);
                    }

                    _logger.LogInformation("IPsec: server sent IKE SA DELETE (MsgID={M}) — disconnecting cleanly (no reconnect)",
                        hdr.MessageId);
                    return new IkeInboundMessage.IkeSaDeleteReceived(DuringRekey: false);

                case InformationalKind.ChildSaDelete:
                    _logger.LogInformation(
                        "IPsec: CHILD_SA DELETE received (INFORMATIONAL MsgID={M}) ServerSPI={SPI} — retiring old SA",
                        hdr.MessageId, Convert.ToHexString(content.DeletedChildSaSpi!));
                    // DeletedChildSaSpi is assumed to be non-null whenever Kind is ChildSaDelete.
                    return new IkeInboundMessage.ChildSaDeleteReceived(content.DeletedChildSaSpi!);

                case InformationalKind.Fragmented:
                    _logger.LogWarning("IPsec: INFORMATIONAL MsgID={M} is fragmented — payload unreadable, reconnecting",
                        hdr.MessageId);
                    return new IkeInboundMessage.UnhandledRequest();

                // Dropped without a log entry; its acknowledgement has already been started above.
                case InformationalKind.Unauthenticated:
                    return new IkeInboundMessage.Ignored();

                // Every other kind is reported as a liveness (DPD) check.
                default:
                    _logger.LogDebug("IPsec: IKE INFORMATIONAL (DPD) MsgID={M}", hdr.MessageId);
                    return new IkeInboundMessage.DpdRequestReceived();
            }
        }

        if ((ExchangeType)hdr.Exchange is ExchangeType.CreateChildSa)
        {
            // ToArray copies the bytes, so the returned record holds its own request apart from
            // the caller's receive buffer; that same copy is classified and passed on.
            var rawCopy = ikeData.ToArray();
            var createChildSaKind = _ike.ClassifyCreateChildSaRequest(rawCopy);
            switch (createChildSaKind)
            {
                case CreateChildSaKind.ChildSaRekey:
                    _logger.LogInformation("IPsec: server-initiated CREATE_CHILD_SA MsgID={M} — processing rekey", hdr.MessageId);
                    return new IkeInboundMessage.ServerChildSaRekeyRequested(rawCopy, hdr.MessageId);

                // These three kinds map to UnhandledRequest, and the log line states that the
                // connection is rebuilt rather than the request being answered.
                case CreateChildSaKind.ChildSaNoRekeyOption:
                case CreateChildSaKind.Dh:
                case CreateChildSaKind.Unparseable:
                    _logger.LogWarning("IPsec: server-initiated CREATE_CHILD_SA MsgID={M} is {Kind} — reconnecting", hdr.MessageId, createChildSaKind);
                    return new IkeInboundMessage.UnhandledRequest();

                // Any kind not listed above is dropped silently.
                default:
                    return new IkeInboundMessage.Ignored();
            }
        }

        // Any other exchange type is logged and dropped, and no reply is sent.
        _logger.LogWarning("IPsec: unhandled IKE exchange={E} flags=0x{F:X2} MsgID={M}",
            hdr.Exchange, hdr.Flags, hdr.MessageId);
        return new IkeInboundMessage.Ignored();
    }

    /// <summary>
    /// Builds the INFORMATIONAL response for msgId and sends it on the tunnel socket; because no
    /// caller awaits this task, cancellation passes silently and other errors are only logged.
    /// </summary>
    private async Task SendDpdAckAsync(uint msgId, CancellationToken ct)
    {
        try
        {
            var ack = _ike.BuildInformationalResponse(msgId);
            await _tunnelSocket.SendIke(ack.Data, ct);
            _logger.LogDebug("IPsec: DPD ACK sent (MsgID={M})", msgId);
        }
        catch (OperationCanceledException) { /* Ignorer */ }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "SendDpdAckAsync failed (MsgID={M})", msgId);
        }
    }
}
