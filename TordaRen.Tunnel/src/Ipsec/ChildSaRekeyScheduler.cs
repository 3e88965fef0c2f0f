/*
 * Runs a background loop, started by the constructor, that checks the current CHILD_SA once a
 * minute. It starts a client rekey when the SA's expiry is near or its ESP sequence space is
 * nearly used up. The rekey is awaited inside the loop, so checks never overlap a running rekey.
 * Cancelling the token ends the loop; any other failure is logged and the next check still runs.
 */
using TordaRen.IpSec.Ike.Session;
using Microsoft.Extensions.Logging;

namespace TordaRen.Tunnel.Ipsec;

/// <summary>
/// Drives periodic CHILD_SA rekey checks. Houses the rekey cadence and the
/// background loop that polls <c>IkeSession.ChildSaExpiryUtc</c> and the
/// sequence-space threshold (<c>EspSession.NeedsRekey</c>), then calls
/// <see cref="ChildSaRekeyInitiator.InitiateChildSaRekeyAsync"/>.
/// </summary>
internal sealed class ChildSaRekeyScheduler
{
    private static readonly TimeSpan ChildSaRekeyCheckInterval = TimeSpan.FromMinutes(1);
    /// <summary>
    /// For example, with a 60-minute lifetime, a rekey starts once less than 6 minutes remain.
    /// </summary>
    private const double ChildSaRekeyThresholdFraction = 0.10;

    public Task LoopTask { get; }

    public ChildSaRekeyScheduler(
        IIkeSession ike,
        ChildSaStateManager childSaStateManager,
        ChildSaRekeyInitiator childSaRekeyInitiator,
        ILogger logger,
        CancellationToken ct)
    {
        LoopTask = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // The wait comes before the check, so the first check happens one interval
                    // after start.
                    await Task.Delay(ChildSaRekeyCheckInterval, ct);

                    bool seqExhausted = childSaStateManager.NeedsRekey;
                    var remaining = ike.ChildSaExpiryUtc - DateTime.UtcNow;

                    // Either condition alone is enough; the sequence test wins when both hold, and
                    // the log reason names it.
                    if (remaining < IkeSession.ChildSaLifetime * ChildSaRekeyThresholdFraction || seqExhausted)
                    {
                        var reason = seqExhausted ? "sequence space nearly exhausted" : $"expires in {remaining:mm\\:ss}";
                        logger.LogInformation("IPsec: CHILD_SA {R} — initiating rekey", reason);
                        await childSaRekeyInitiator.InitiateChildSaRekeyAsync(ct);
                    }
                    else
                    {
                        logger.LogDebug("IPsec: rekey check — remaining={R:mm\\:ss} seqExhausted={S}", remaining, seqExhausted);
                    }
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "IPsec: rekey check iteration failed — continuing");
                }
            }
        }, ct);
    }
}
