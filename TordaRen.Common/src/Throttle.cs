namespace TordaRen.Common;

/// <summary>
/// Lets an action through at most once per interval; a forced acquire always goes through and
/// starts a new interval.
/// </summary>
public sealed class Throttle(TimeSpan interval)
{
    private readonly object _sync = new();
    private long _lastAcquired = long.MinValue;

    public bool TryAcquire(bool force = false)
    {
        lock (_sync)
        {
            var now = Environment.TickCount64;
            if (!force && _lastAcquired != long.MinValue && now - _lastAcquired < (long)interval.TotalMilliseconds)
                return false;

            _lastAcquired = now;
            return true;
        }
    }
}
