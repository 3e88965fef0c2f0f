/*
 * Sends a single-byte datagram on the tunnel socket every 25 seconds until its token is cancelled.
 * The loop is exposed as LoopTask so its owner can await shutdown.
 */
using TordaRen.Common.Concurrency;
using TordaRen.IpSec.Sockets;
using Microsoft.Extensions.Logging;

namespace TordaRen.Tunnel.Ipsec;

internal sealed class NatKeepaliveLoop
{
    private const int NatKeepaliveIntervalSeconds = 25;

    public static readonly TimeSpan NatKeepaliveInterval = TimeSpan.FromSeconds(NatKeepaliveIntervalSeconds);
    /// <summary>
    /// One shared payload buffer, reused for every send.
    /// </summary>
    private static readonly ReadOnlyMemory<byte> KeepalivePacket = new byte[] { 0xFF };

    public Task LoopTask { get; }

    public NatKeepaliveLoop(
        TunnelUdpClient tunnelSocket,
        ILogger logger,
        CancellationToken ct)
    {
        LoopTask = Task.Run(async () =>
        {
            try
            {
                // PeriodicTimer waits a full interval before its first tick, so the first
                // keepalive goes out 25 seconds after the loop starts.
                using var timer = new PeriodicTimer(NatKeepaliveInterval);
                var failing = false;

                // Cancellation makes the wait or send throw, which the outer catch treats as a
                // normal shutdown.
                while (await timer.WaitForNextTickAsync(ct))
                {
                    try
                    {
                        await tunnelSocket.SendAsync(KeepalivePacket, ct);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // Warn once per run of failures, until a send succeeds again
                        if (!failing)
                            logger.LogWarning(ex, "NAT-T keepalive send failed — retrying on next tick");

                        failing = true;

                        // A failed send never ends the loop; it waits for the next tick, and only
                        // cancellation stops it.
                        continue;
                    }

                    // Cleared on success, so the next failure logs a warning again.
                    failing = false;
                    logger.LogDebug("NAT-T keepalive sent");
                }
            }
            catch (OperationCanceledException)
            {
                // Shutdown
            }
        }, ct);
    }
}
