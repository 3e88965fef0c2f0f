/*
 * Answers a server-initiated CREATE_CHILD_SA rekey. It holds the shared IKE send lock and raises
 * the rekey-in-progress flag for the whole exchange. It builds the reply and a new ESP session,
 * sends the reply, then promotes the new SA, commits the keys to the IKE session and hands the old
 * SA to delayed disposal. The last reply is cached by server message ID, so a retransmitted
 * request gets the same bytes back instead of a second rekey.
 */
using System.Security.Cryptography;
using TordaRen.Common.Concurrency;
using TordaRen.IpSec.Constants;
using TordaRen.IpSec.Esp;
using TordaRen.IpSec.Ike.Message;
using TordaRen.IpSec.Ike.Session;
using TordaRen.IpSec.Sockets;
using Microsoft.Extensions.Logging;

namespace TordaRen.Tunnel.Ipsec;

internal sealed class ChildSaRekeyResponder(
    IIkeSession ike,
    TunnelUdpClient tunnelSocket,
    ChildSaStateManager childSaStateManager,
    AsyncLock ikeSendLock,
    Action<bool> setChildSaRekeyInProgress,
    ILogger logger)
{
    private readonly IIkeSession _ike = ike;
    private readonly TunnelUdpClient _tunnelSocket = tunnelSocket;
    private readonly AsyncLock _ikeSendLock = ikeSendLock;
    private readonly Action<bool> _setChildSaRekeyInProgress = setChildSaRekeyInProgress;
    private readonly ILogger _logger = logger;

    /// <summary>
    /// Only the most recent server message ID and reply are kept; a retransmit of any earlier ID is
    /// handled as a new request.
    /// </summary>
    private uint? _lastServerChildSaRekeyMsgId;
    private EncryptedMessage? _lastServerChildSaRekeyResponse;

    public async Task HandleServerChildSaRekeyAsync(byte[] rawRequest, uint serverMsgId, CancellationToken ct)
    {
        try
        {
            using var _rekeyHandle = await _ikeSendLock.LockAsync(ct);
            // Set only after the lock is held; the finally below clears it on every exit,
            // including the early returns.
            _setChildSaRekeyInProgress(true);
            try
            {
            // On the first request the cached ID is null, so the lifted comparison is false and
            // the request is processed.
            if (serverMsgId == _lastServerChildSaRekeyMsgId && _lastServerChildSaRekeyResponse is not null)
            {
                _logger.LogInformation("IPsec: retransmitted CREATE_CHILD_SA MsgID={M} — resending cached response", serverMsgId);
                await _tunnelSocket.SendIke(_lastServerChildSaRekeyResponse.Value.Data, ct);
                return;
            }

            EncryptedMessage response;
            EspSession newEsp;
            TordaRen.IpSec.Ike.Auth.Keys.ChildSaKeys newKeys;
            try
            {
                // The new keys are only built here and not yet committed, so a throw leaves the
                // live CHILD_SA and IKE keys as they were.
                response = _ike.BuildCreateChildSaRekeyResponse(rawRequest, serverMsgId, out newKeys);
                newEsp   = EspSession.Create(newKeys, _logger);
            }
            catch (CryptographicException ex)
            {
                // No reply is built or cached here, so a retransmit of this message ID is
                // decrypted and processed again.
                _logger.LogWarning(ex, "IPsec: CREATE_CHILD_SA request failed decryption/ICV (MsgID={M}) — dropped", serverMsgId);
                return;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "IPsec: server-initiated rekey could not be accepted (MsgID={M}) — rejecting NO_PROPOSAL_CHOSEN", serverMsgId);
                var rejection = _ike.BuildCreateChildSaErrorResponse(serverMsgId, NotifyType.NoProposalChosen);
                // The rejection is cached, so a retransmit of the same ID gets the same
                // NO_PROPOSAL_CHOSEN.
                CacheServerChildSaRekeyResponse(serverMsgId, rejection);
                await SendBestEffortAsync(rejection, serverMsgId, ct);
                return;
            }

            // The reply goes out before promotion. If sending throws, nothing is promoted or
            // cached, and the outer catch only logs.
            await _tunnelSocket.SendIke(response.Data, ct);
            _logger.LogInformation("IPsec: CREATE_CHILD_SA response sent (MsgID={M})", serverMsgId);
            CacheServerChildSaRekeyResponse(serverMsgId, response);

            var oldState = childSaStateManager.PromoteNewSa(newEsp, newKeys.LocalSpi, newKeys.RemoteSpi);
            // Promotion comes first, so the data plane already holds the new SA when the keys are
            // committed.
            _ike.CommitRekey(newKeys);
            _logger.LogInformation(
                "IPsec: CHILD_SA rekeyed by server. OldSPI={O} NewSPI={N}",
                Convert.ToHexString(oldState.LocalEspSpi),
                Convert.ToHexString(newKeys.LocalSpi));

            // The old SA is not disposed here; its disposer keeps it so packets still in flight
            // under the old SPI can be decrypted.
            childSaStateManager.ScheduleReplacedSaDisposal(oldState);
            }
            finally
            {
                _setChildSaRekeyInProgress(false);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "IPsec: HandleServerChildSaRekeyAsync failed (MsgID={M})", serverMsgId);
        }
    }

    private void CacheServerChildSaRekeyResponse(uint serverMsgId, EncryptedMessage response)
    {
        _lastServerChildSaRekeyMsgId = serverMsgId;
        _lastServerChildSaRekeyResponse = response;
    }

    private async Task SendBestEffortAsync(EncryptedMessage message, uint serverMsgId, CancellationToken ct)
    {
        try
        {
            await _tunnelSocket.SendIke(message.Data, ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "IPsec: failed to send CREATE_CHILD_SA response (MsgID={M})", serverMsgId);
        }
    }
}
