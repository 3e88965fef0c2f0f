using System.Security.Cryptography;
using TordaRen.Common.Extensions;
using TordaRen.IpSec.Esp;
using Microsoft.Extensions.Logging;

namespace TordaRen.Tunnel.Ipsec;

/// <summary>
/// Keeps the state of a replaced CHILD_SA usable for in-flight inbound traffic
/// until the server's CHILD_SA DELETE retires it, with a safety-net timer that
/// prunes it if no DELETE ever arrives.
/// </summary>
internal sealed class ReplacedSaPendingDisposer
{
    private static readonly TimeSpan ReplacedSaRetentionPeriod = TimeSpan.FromMinutes(5);

    private readonly ILogger _logger;
    private readonly CancellationToken _backgroundCt;

    private readonly Lock _prevEspStateGate = new();
    private EspState? _prevEspState;
    private CancellationTokenSource? _prevEspStatePruneCts;

    public ReplacedSaPendingDisposer(ILogger logger, CancellationToken backgroundCt)
    {
        _logger = logger;
        _backgroundCt = backgroundCt;
    }

    public void ScheduleReplacedSaDisposal(EspState oldState)
    {
        CancellationTokenSource? staleSafetyNetCts;
        using (_prevEspStateGate.EnterScope())
        {
            staleSafetyNetCts = _prevEspStatePruneCts;

            // Only one replaced SA is kept. A second rekey before retirement disposes the earlier
            // one at once, so its in-flight packets are dropped.
            var previousUnretiredState = _prevEspState;
            _prevEspStatePruneCts = null;
            _prevEspState = oldState;

            // Never retired by a server DELETE or the timer below before
            // being replaced by another rekey — dispose it rather than leaking it.
            previousUnretiredState?.Dispose();
        }

        // The old timer is cancelled outside the lock so no cancellation callback runs while the
        // gate is held.
        staleSafetyNetCts?.Cancel();
        staleSafetyNetCts?.Dispose();

        _logger.LogInformation("IPsec: old CHILD_SA LocalSPI={SPI} retained — awaiting server CHILD_SA DELETE (safety-net: {D}min)",
            Convert.ToHexString(oldState.LocalEspSpi), (int)ReplacedSaRetentionPeriod.TotalMinutes);

        // Linked to the background token, so cancelling the background token also cancels a
        // pending prune.
        var pruneCts = CancellationTokenSource.CreateLinkedTokenSource(_backgroundCt);
        using (_prevEspStateGate.EnterScope())
        {
            _prevEspStatePruneCts = pruneCts;
        }

        // The old CHILD_SA stays usable for in-flight traffic until a server
        // CHILD_SA DELETE retires it — this timer is only a fallback
        Task.Delay(ReplacedSaRetentionPeriod, pruneCts.Token)
            .ContinueWith(_ =>
            {
                bool pruned;
                using (_prevEspStateGate.EnterScope())
                {
                    // Disposes only if this exact state is still retained; a newer rekey or a
                    // DELETE may already have replaced or cleared it.
                    pruned = ReferenceEquals(_prevEspState, oldState);
                    if (pruned)
                    {
                        _prevEspState = null;
                        _prevEspStatePruneCts = null;
                        oldState.Dispose();
                    }
                }

                // A DELETE or newer rekey already retired this state — nothing to sweep
                if (!pruned)
                    return;

                _logger.LogInformation("IPsec: old CHILD_SA LocalSPI={SPI} pruned after {D}min safety-net — server never sent DELETE",
                    Convert.ToHexString(oldState.LocalEspSpi), (int)ReplacedSaRetentionPeriod.TotalMinutes);

                // Don't leave a linked cancellation source behind to bloat the
                // parent's callback list for the rest of the session
                pruneCts.Dispose();
            }, TaskContinuationOptions.OnlyOnRanToCompletion)
            .SafeIgnore(_logger);
    }

    public ReadOnlyMemory<byte>? TryDecryptOldSa(byte[] data, int espSpiLength)
    {
        using (_prevEspStateGate.EnterScope())
        {
            var prevEspStateSnapshot = _prevEspState;

            if (prevEspStateSnapshot == null)
                return null;

            // Takes the SPI from the first espSpiLength bytes. Data shorter than that throws
            // instead of returning null.
            if (!CryptographicOperations.FixedTimeEquals(data.AsSpan(0, espSpiLength),
                    prevEspStateSnapshot.LocalEspSpi))
                return null;

            // Decrypts under the lock so the state cannot be disposed halfway through a decrypt.
            return prevEspStateSnapshot.Esp.Decrypt(data);
        }
    }

    /// <summary>
    /// Handles a server CHILD_SA DELETE: retires the retained old CHILD_SA when the
    /// deleted SPI is that SA's RemoteSPI, and otherwise only logs the outcome.
    /// </summary>
    public void RetireOldChildSa(byte[] serverInboundSpi, byte[] currentRemoteEspSpi)
    {
        EspState? prevSnapshot;

        using (_prevEspStateGate.EnterScope())
        {
            prevSnapshot = _prevEspState;
        }

        if (prevSnapshot == null)
        {
            _logger.LogDebug("IPsec: CHILD_SA DELETE ServerSPI={SPI} — no old SA held, nothing to retire",
                Convert.ToHexString(serverInboundSpi));

            return;
        }

        // The snapshot is compared outside the lock. The ReferenceEquals test below stops a state
        // that has just been replaced from being disposed by mistake.
        if (CryptographicOperations.FixedTimeEquals(serverInboundSpi, prevSnapshot.RemoteEspSpi))
        {
            // Cancel the safety-net timer as well as retiring the state
            CancellationTokenSource? staleSafetyNetCts;
            bool retired;

            using (_prevEspStateGate.EnterScope())
            {
                // The timer is cancelled even when the retained state has changed since the
                // snapshot.
                staleSafetyNetCts = _prevEspStatePruneCts;
                _prevEspStatePruneCts = null;

                retired = ReferenceEquals(_prevEspState, prevSnapshot);
                if (retired)
                {
                    _prevEspState = null;
                    prevSnapshot.Dispose();
                }
            }

            staleSafetyNetCts?.Cancel();
            staleSafetyNetCts?.Dispose();

            if (retired)
                _logger.LogInformation("IPsec: old CHILD_SA LocalSPI={SPI} retired on server DELETE",
                    Convert.ToHexString(prevSnapshot.LocalEspSpi));

            return;
        }

        // The DELETE names the new SA — nothing gets retired yet.
        if (CryptographicOperations.FixedTimeEquals(serverInboundSpi, currentRemoteEspSpi))
        {
            _logger.LogInformation(
                "IPsec: CHILD_SA DELETE ServerSPI={SPI} matches new SA RemoteSPI (non-RFC) — keeping old SA LocalSPI={OldLocalSPI} alive in grace window",
                Convert.ToHexString(serverInboundSpi),
                Convert.ToHexString(prevSnapshot.LocalEspSpi));

            return;
        }

        _logger.LogWarning("IPsec: CHILD_SA DELETE ServerSPI={ServerSPI} matches neither old SA RemoteSPI={OldRemoteSPI} nor current SA RemoteSPI={CurRemoteSPI} — ignored",
            Convert.ToHexString(serverInboundSpi),
            Convert.ToHexString(prevSnapshot.RemoteEspSpi),
            Convert.ToHexString(currentRemoteEspSpi));
    }

    public void CancelPruneTimer()
    {
        CancellationTokenSource? pruneCts;
        using (_prevEspStateGate.EnterScope())
        {
            pruneCts = _prevEspStatePruneCts;
            _prevEspStatePruneCts = null;
        }

        pruneCts?.Cancel();
        pruneCts?.Dispose();
    }

    /// <summary>
    /// Call only after the background work has stopped; a prune continuation still running could
    /// race with this disposal.
    /// </summary>
    public void DisposeRetainedState()
    {
        using (_prevEspStateGate.EnterScope())
        {
            // Never retired by a server DELETE or the safety-net timer —
            // dispose it rather than leaking it
            _prevEspState?.Dispose();
            _prevEspState = null;
        }
    }
}
