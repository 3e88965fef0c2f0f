/*
 * Thread-safe set whose items expire after a per-item span chosen when they are added; expired
 * entries are dropped lazily on lookup.
 */
using System;
using System.Collections.Concurrent;

namespace TordaRen.Rpc.Contract.Common;

internal sealed class ConcurrentExpiringBag<T>
{
    private GrowingTimeSpan<T> _growingTime;
    
    readonly ConcurrentDictionary<T, DateTime> _items;
 
    public ConcurrentExpiringBag(GrowingTimeSpan<T> growingTime)
    {
        _growingTime = growingTime;

        _items = new ConcurrentDictionary<T, DateTime>();
    }
 
    public bool TryAdd(T item)
    {
        // Fails while the item is stored, even if it has expired, until Contains removes it.
        return _items.TryAdd(item, DateTime.UtcNow.Add(_growingTime.GetNextFor(item)));
    }
 
    public bool Contains(T item)
    {
        var now = DateTime.UtcNow;
 
        if (!_items.TryGetValue(item, out var expiration)) 
            return false;

        // Expiry is inclusive, so an item is still present at exactly its expiration time.
        if (now <= expiration) 
            return true;
        
        _items.TryRemove(item, out _);
        
        return false;

    }
}
