using TordaRen.Tunnel.Abstract;

namespace TordaRen.Tunnel.Ipsec;

internal sealed partial class IpsecTunnelTransport
{
    /// <summary>
    /// Acts on an IKE datagram from the tunnel socket (marker still in front): responses go to the waiting
    /// request, server deletes and rekeys to their handlers, anything the tunnel cannot follow asks for a reconnect.
    /// </summary>
    private void HandleIncomingIke(byte[] data, CancellationToken ct)
    {
        // A server that deleted the IKE SA needs no Delete from us when the session closes.
        var message = _ikeParser.Parse(data, _childSaRekeyInProgress, _ike.SkipGracefulClose, ct);
        switch (message)
        {
            case IkeInboundMessage.ChildSaDeleteReceived delete:
                _childSaStateManager.RetireOldChildSa(delete.ServerInboundSpi);
                break;

            case IkeInboundMessage.IkeSaDeleteReceived { DuringRekey: true }:
                _reconnectRequiredTcs.TrySetResult(TransportReconnectCause.TransportFailed);
                break;

            case IkeInboundMessage.IkeSaDeleteReceived:
                _serverClosedConnectionTcs.TrySetResult();
                break;

            case IkeInboundMessage.ServerChildSaRekeyRequested rekey:
                // Runs beside the receive loop, which must keep delivering packets under the old SA meanwhile.
                _ = _childSaRekeyResponder.HandleServerChildSaRekeyAsync(rekey.RawRequest, rekey.MessageId, ct);
                break;

            case IkeInboundMessage.UnhandledRequest:
                _reconnectRequiredTcs.TrySetResult(TransportReconnectCause.TransportFailed);
                break;
        }
    }
}
