/*
 * Keeps a per-key delay in a concurrent dictionary that all callers share. The delay starts at the
 * initial span, grows by a fixed increment on each later request for that key, and is capped at
 * the maximum.
 */
using System;
using System.Collections.Concurrent;

namespace TordaRen.Rpc.Contract.Common;

internal sealed class GrowingTimeSpan<T>
{
    private TimeSpan _initial;
    private TimeSpan _increment;
    private TimeSpan _max;

    private readonly ConcurrentDictionary<T, TimeSpan> _items;

    public
        GrowingTimeSpan(
            TimeSpan initial,
            TimeSpan increment,
            TimeSpan max
        )
    {
        _initial = initial;
        _increment = increment;
        _max = max;
        _items = [];
    }

    /// <summary>
    /// With initial 1s, increment 2s and max 4s, successive calls for one key return 1s, 3s (1+2),
    /// 4s (3+2=5 capped) and then 4s.
    /// </summary>
    internal TimeSpan GetNextFor(T item)
    {
        if (_items.TryGetValue(item, out var prevSpan))
        {
            if (prevSpan == _max)
            {
                return prevSpan;
            }
            var newSpan = prevSpan + _increment;

            if (newSpan > _max)
            {
                newSpan = _max;
            }

            // TryUpdate writes only if the stored value still equals prevSpan. The computed span
            // is returned either way.
            _ = _items.TryUpdate(item, newSpan, prevSpan);
            return newSpan;
        }

        _ = _items.TryAdd(item, _initial);
        return _initial;
    }
}
