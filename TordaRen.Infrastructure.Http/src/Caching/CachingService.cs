using System.Collections.Concurrent;

namespace TordaRen.Infrastructure.Http.Caching;

/// <summary>
/// Keeps the last successful reply of each cacheable request for the life of the process, keyed
/// by request key and reply type.
/// </summary>
internal sealed class CachingService : ICachingService
{
    private readonly ConcurrentDictionary<(string Key, Type Type), object> _entries = new();

    public void Set(string key, Type type, object value) => _entries[(key, type)] = value;

    public bool TryGet(string key, Type type, out object value) => _entries.TryGetValue((key, type), out value!);
}
