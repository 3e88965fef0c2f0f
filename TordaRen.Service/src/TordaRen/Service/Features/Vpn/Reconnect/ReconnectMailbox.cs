namespace TordaRen.Service.Features.Vpn.Reconnect;

/// <summary>
/// Lock-free single-slot mailbox for reconnect intents.
///
/// Holds one pending reconnect reason atomically.
/// When a new request arrives, CAS wins when it outranks the current slot.
/// Concurrent requests merge into the highest-priority reason.
/// 
/// Without this, concurrent Request() calls would queue multiple procedures — one per reason.
/// With it, racing reasons merge into a single procedure with the highest-priority reason.
///
/// `TryConsume` atomically exchanges the value with zero.
/// A reason posted after the exchange stays in the slot for the next consume.
/// 
/// Caveat: a lower-priority reason arriving right after a higher one was consumed gets its own turn afterwards.
/// The request is never silently dropped.
/// </summary>
internal sealed class ReconnectMailbox
{
    private int _reason;

    /// <summary>
    /// Attempts to atomically claim a pending reconnect reason.
    /// Returns <c>true</c> for exactly one caller per consume cycle.
    /// </summary>
    public bool TryConsume(out ReconnectReason reason)
    {
        // Zero is the empty slot, which is why a reason with value 0 can never be stored or
        // consumed.
        int raw = Interlocked.Exchange(ref _reason, 0);
        reason = (ReconnectReason)raw;
        return reason != ReconnectReason.None;
    }

    /// <summary>
    /// Posts a new reason; keeps the maximum.
    /// </summary>
    public void Post(ReconnectReason reason)
    {
        int current;
        do
        {
            current = Volatile.Read(in _reason);
            // The stored value is compared as an int, so priority is the numeric order of the
            // ReconnectReason values, with higher winning.
            if (current >= (int)reason) return;   // already have the same or higher priority
        }
        while (Interlocked.CompareExchange(ref _reason, (int)reason, current) != current);
    }

    /// <summary>
    /// Clears the mailbox without blocking. Used on disconnect/reset.
    /// </summary>
    public void Clear() => Interlocked.Exchange(ref _reason, 0);

    /// <summary>
    /// Whether there is at least one pending reconnect reason.
    /// </summary>
    public bool HasPending => Volatile.Read(in _reason) != 0;
}
