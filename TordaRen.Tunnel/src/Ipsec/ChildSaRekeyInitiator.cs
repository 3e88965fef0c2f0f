using TordaRen.Common.Concurrency;
using TordaRen.IpSec.Constants;
using TordaRen.IpSec.Esp;
using TordaRen.IpSec.Ike.Message;
using TordaRen.IpSec.Ike.Session;
using TordaRen.IpSec.Sockets;
using Microsoft.Extensions.Logging;

namespace TordaRen.Tunnel.Ipsec;

/// <summary>
/// Client-initiated CHILD_SA rekey: creates a new CHILD_SA, promotes it to the
/// single active SA, then best-effort tears the old one down. Coordinates with
/// the server-initiated path via the shared <c>GuardedIkeResponseHandler</c>
/// lock through <see cref="_ikeSendLock"/>.
/// </summary>
internal sealed class ChildSaRekeyInitiator(
    IIkeSession ike,
    TunnelUdpClient tunnelSocket,
    IkeRequestResponseManager ikeResponseManager,
    ChildSaStateManager childSaStateManager,
    AsyncLock ikeSendLock,
    Action<bool> setChildSaRekeyInProgress,
    ILogger logger)
{
    /// <summary>
    /// CREATE_CHILD_SA and the DELETE that follows each get their own 15-second wait for the
    /// server's reply.
    /// </summary>
    private static readonly TimeSpan CreateChildSaResponseTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan DeleteChildSaAckTimeout      = TimeSpan.FromSeconds(15);

    private readonly IIkeSession _ike = ike;
    private readonly TunnelUdpClient _tunnelSocket = tunnelSocket;
    private readonly IkeRequestResponseManager _ikeResponseManager = ikeResponseManager;
    private readonly AsyncLock _ikeSendLock = ikeSendLock;
    private readonly Action<bool> _setChildSaRekeyInProgress = setChildSaRekeyInProgress;
    private readonly ILogger _logger = logger;

    public async Task InitiateChildSaRekeyAsync(CancellationToken ct)
    {
        try
        {
            // Holding the shared IKE send lock keeps this rekey and a server-initiated rekey from
            // running at the same time. It is taken before the in-progress flag is raised, so the
            // flag is only ever set by the lock holder.
            using var lockHandle = await _ikeSendLock.LockAsync(ct);
            // The finally block always clears this flag, including on the early return after a
            // failed negotiation and on cancellation.
            _setChildSaRekeyInProgress(true);
            try
            {
            EspState oldState;
            try
            {
                (EspSession newEsp, byte[] newLocalSpi) = await NegotiateNewChildSaAsync(ct);
                // Promotion happens only after a fully parsed response. From here on, outbound
                // packets use the new SA.
                oldState = childSaStateManager.PromoteNewSa(newEsp, newLocalSpi, _ike.ChildSaKeys.RemoteSpi);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Any failure other than cancellation is logged and swallowed. The scheduler
                // checks again on its next tick.
                _logger.LogWarning(ex, "IPsec: CHILD_SA rekey failed — tunnel continues with existing SA");
                return;
            }

            _logger.LogInformation(
                "IPsec: CHILD_SA rekeyed. OldSPI={O} NewSPI={N}",
                Convert.ToHexString(oldState.LocalEspSpi),
                Convert.ToHexString(_ike.ChildSaKeys.LocalSpi));

            try
            {
                // Disposal of the old state is scheduled before the DELETE is sent. A slow or
                // failed DELETE therefore never keeps the old SA's keys alive past the disposer's
                // own schedule.
                childSaStateManager.ScheduleReplacedSaDisposal(oldState);
                await SendDeleteOldChildSaAsync(oldState.LocalEspSpi, ct);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Failures here never roll back the promotion. The new SA stays active.
                _logger.LogWarning(ex, "IPsec: post-rekey cleanup failed — new CHILD_SA is active");
            }
            }
            finally
            {
                _setChildSaRekeyInProgress(false);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Runs CREATE_CHILD_SA, awaits the response, and derives the new CHILD_SA
    /// ESP keys from the response. Does NOT touch the live ESP
    /// session — on any failure the existing CHILD_SA is untouched, which is
    /// what makes a failed rekey fall back gracefully.
    /// </summary>
    private async Task<(EspSession NewEsp, byte[] NewLocalSpi)> NegotiateNewChildSaAsync(CancellationToken ct)
    {
        byte[] newNonce_i;
        byte[] newSaInit_i;

        // The message ID is allocated inside the send lock, so IDs from the two rekey paths cannot
        // interleave.
        uint rekeyMsgId = _ike.AllocateMessageId();
        // The nonce and SA-init payload produced here must be handed back when parsing the
        // response, because key derivation needs both sides' values.
        EncryptedMessage rekeyRequest = _ike.BuildCreateChildSaRequest(rekeyMsgId, out newNonce_i, out newSaInit_i);

        _logger.LogInformation("IPsec: CREATE_CHILD_SA sent (MsgID={M})", rekeyMsgId);
        // This throws on timeout or cancellation. Either way, the caller's catch keeps the
        // existing SA.
        ReadOnlyMemory<byte> rekeyResponse = await _ikeResponseManager.SendAndAwaitResponse(
            rekeyMsgId, _tunnelSocket, rekeyRequest.Data, CreateChildSaResponseTimeout, ct);

        _logger.LogDebug("IPsec: CREATE_CHILD_SA response received (MsgID={M})", rekeyMsgId);

        _ike.ParseCreateChildSaResponse(rekeyResponse.Span, newNonce_i, newSaInit_i);

        _logger.LogInformation(
            "IPsec: CREATE_CHILD_SA response parsed — NewLocalSPI={L} NewRemoteSPI={R}",
            Convert.ToHexString(_ike.ChildSaKeys.LocalSpi),
            Convert.ToHexString(_ike.ChildSaKeys.RemoteSpi));

        return (EspSession.Create(_ike.ChildSaKeys, _logger), _ike.ChildSaKeys.LocalSpi);
    }

    /// <summary>
    /// Best-effort tear-down of the old CHILD_SA via INFORMATIONAL DELETE
    /// (RFC 7296 §1.4). A failure to send or
    /// get ACK'd never affects the new, already-promoted CHILD_SA.
    /// </summary>
    private async Task SendDeleteOldChildSaAsync(byte[] oldInboundSpi, CancellationToken ct)
    {
        // The DELETE uses its own new message ID, taken after the CREATE_CHILD_SA exchange has
        // finished.
        uint deleteMsgId = _ike.AllocateMessageId();
        var deleteRequest = _ike.BuildDeleteChildSaRequest(deleteMsgId, oldInboundSpi);

        try
        {
            _logger.LogInformation(
                "IPsec: INFORMATIONAL DELETE sent for old CHILD_SA SPI={SPI} (MsgID={M})",
                Convert.ToHexString(oldInboundSpi), deleteMsgId);

            await _ikeResponseManager.SendAndAwaitResponse(
                deleteMsgId, _tunnelSocket, deleteRequest.Data, DeleteChildSaAckTimeout, ct);

            _logger.LogInformation(
                "IPsec: old CHILD_SA SPI={SPI} DELETE acknowledged by server",
                Convert.ToHexString(oldInboundSpi));
        }
        catch (Exception ex)
        {
            // On cancellation the exception is rethrown. Every other failure is only logged,
            // because the new SA is already in use.
            if (ct.IsCancellationRequested) throw; // teardown — let outer handler decide

            _logger.LogWarning(ex,
                "IPsec: best-effort DELETE of old CHILD_SA SPI={SPI} failed — server will expire it on its own",
                Convert.ToHexString(oldInboundSpi));
        }
    }
}
