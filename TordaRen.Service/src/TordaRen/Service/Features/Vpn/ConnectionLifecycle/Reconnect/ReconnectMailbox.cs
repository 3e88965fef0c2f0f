/*
 * Holds at most one pending reconnect reason as an int. It keeps the highest value posted until
 * the reason is consumed or cleared, and uses atomic operations instead of locks.
 */
namespace TordaRen.Service.Features.Vpn.ConnectionLifecycle.Reconnect;

internal sealed class ReconnectMailbox
{
    private int _reason;

    public bool TryConsume(out ReconnectReason reason)
    {
        var previous = Interlocked.Exchange(ref _reason, (int)ReconnectReason.None);
        reason = (ReconnectReason)previous;
        return reason != ReconnectReason.None;
    }

    public void Post(ReconnectReason reason)
    {
        while (true)
        {
            var current = Volatile.Read(in _reason);
            // An equal or lower reason is dropped. For example, with TransportDead pending,
            // posting NetworkChanged leaves TransportDead in place.
            if (current >= (int)reason)
            {
                return;
            }
            if (Interlocked.CompareExchange(ref _reason, (int)reason, current) == current)
            {
                return;
            }
        }
    }

    public void Clear() => Interlocked.Exchange(ref _reason, (int)ReconnectReason.None);

    public bool HasPending => Volatile.Read(in _reason) != (int)ReconnectReason.None;
}
