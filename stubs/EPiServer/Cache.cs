// Stand-in for the CMS host's object cache (EPiServer.Framework.Cache), kept in memory.
using Microsoft.Extensions.Caching.Memory;

namespace EPiServer.Framework.Cache;

public enum CacheTimeoutType { Sliding, Absolute }

public class CacheEvictionPolicy(TimeSpan timeout, CacheTimeoutType timeoutType)
{
    public TimeSpan Timeout { get; } = timeout;
    public CacheTimeoutType TimeoutType { get; } = timeoutType;
}

public interface ISynchronizedObjectInstanceCache
{
    object Get(string key);
    void Insert(string key, object value, CacheEvictionPolicy evictionPolicy);
    void Remove(string key);
}

/// <summary>
/// Entries live in this process only; unlike the host's synchronized cache, removals reach no other
/// servers.
/// </summary>
public class MemoryObjectInstanceCache : ISynchronizedObjectInstanceCache
{
    private readonly MemoryCache _cache = new(new MemoryCacheOptions());

    public object Get(string key) => _cache.Get(key);

    public void Insert(string key, object value, CacheEvictionPolicy evictionPolicy) =>
        _cache.Set(key, value, evictionPolicy.TimeoutType == CacheTimeoutType.Sliding
            ? new MemoryCacheEntryOptions { SlidingExpiration = evictionPolicy.Timeout }
            : new MemoryCacheEntryOptions { AbsoluteExpirationRelativeToNow = evictionPolicy.Timeout });

    public void Remove(string key) => _cache.Remove(key);
}
