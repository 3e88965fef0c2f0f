/*
 * Pairs IKE responses with the single outstanding request: SendAndAwaitResponse registers an ID,
 * sends and waits, and TryComplete, called from the receive path, wakes it on a match.
 */
using TordaRen.IpSec.Sockets;

namespace TordaRen.Tunnel.Ipsec;

internal sealed class IkeRequestResponseManager
{
    private sealed record PendingIkeRequest(
        uint MsgId,
        TaskCompletionSource<ReadOnlyMemory<byte>> Tcs);

    /// <summary>
    /// This single slot is written by the sender and read by the receive path; volatile makes
    /// TryComplete see the latest registration.
    /// </summary>
    private volatile PendingIkeRequest? _pending;

    public async Task<ReadOnlyMemory<byte>> SendAndAwaitResponse(
        uint msgId, TunnelUdpClient tunnelSocket, byte[] request, TimeSpan timeout,
        CancellationToken ct)
    {
        // RunContinuationsAsynchronously keeps the waiter's continuation off the thread that calls
        // TryComplete.
        var pending = new PendingIkeRequest(msgId,
            new TaskCompletionSource<ReadOnlyMemory<byte>>(TaskCreationOptions.RunContinuationsAsynchronously));
        // The slot is filled before sending, so a response arriving immediately still finds its
        // ID.
        _pending = pending;
        try
        {
            await tunnelSocket.SendIke(request, ct);
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(timeout);
            try
            {
                return await pending.Tcs.Task.WaitAsync(timeoutCts.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Only the timeout becomes TimeoutException; cancellation of ct itself propagates
                // as OperationCanceledException.
                throw new TimeoutException($"No IKE response for message ID {msgId} within {timeout}");
            }
        }
        finally
        {
            _pending = null;
        }
    }

    public bool TryComplete(uint messageId, ReadOnlyMemory<byte> response)
    {
        // The slot is read once into a local, so clearing it in the finally cannot change it
        // midway.
        var p = _pending;
        if (p is null || messageId != p.MsgId)
        {
            return false;
        }

        p.Tcs.TrySetResult(response);
        return true;
    }
}
