/*
 * Keeps one integer timeout per connection in the in-memory cache, keyed by server and cluster
 * name. Set stores the value with a two-hour absolute lifetime and a thirty-minute sliding expiry,
 * so an unused entry can go sooner. Get returns null when nothing is stored under the key or the
 * stored value is not an int.
 */
using Microsoft.Extensions.Caching.Memory;
using RENLAREL.Models;

namespace RENLAREL.Services.Cache;

public class DbCommandTimeoutCache(IMemoryCache memoryCache) : IDbCommandTimeoutCache
{
    private readonly IMemoryCache _memoryCache = memoryCache;

    public int? Get(ConnectionCredentials connectionCredentials)
    {
        var connectionKey = GetDbCommandTimeoutCacheKey(connectionCredentials);

        var value = _memoryCache.Get(connectionKey);
        return value is int intValue ? intValue : null;
    }

    public void Set(ConnectionCredentials connectionCredentials, int timeoutInMinutes)
    {
        // Size is set because a memory cache configured with a size limit rejects entries that
        // give no size.
        var memoryCacheEntryOptions = new MemoryCacheEntryOptions
        {
            AbsoluteExpirationRelativeToNow = TimeSpan.FromHours(2),
            SlidingExpiration = TimeSpan.FromMinutes(30),
            Size = 1
        };

        var connectionKey = GetDbCommandTimeoutCacheKey(connectionCredentials);
        _memoryCache.Set(connectionKey, timeoutInMinutes, memoryCacheEntryOptions);
    }

    /// <summary>
    /// Credentials with the same server and cluster share one entry, e.g. server A with cluster B
    /// gives the key "A/B".
    /// </summary>
    private static string GetDbCommandTimeoutCacheKey(ConnectionCredentials connectionCredentials)
    {
        return $"{connectionCredentials.ServerName}/{connectionCredentials.ClusterName}";
    }
}
