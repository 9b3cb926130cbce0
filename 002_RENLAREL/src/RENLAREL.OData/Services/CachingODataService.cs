/*
 * Caches entity lists in memory for ten minutes, keyed by server, cluster and procedure, in front
 * of the cluster-backed service. When the refresh flag is set, it calls the inner service and
 * overwrites the cache entry. Otherwise it returns the cached list, or loads and stores the list
 * on a miss. Single-entity reads and posts pass straight through without caching.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using RENLAREL.Models;
using RENLAREL.OData.Models;

namespace RENLAREL.OData.Services;

public class CachingODataService(
    ODataService decorated,
    IMemoryCache cache,
    bool refreshCache)
    : IODataService
{
    private const double CacheExpirationInMinutes = 10;

    public async Task<IReadOnlyCollection<RenlarelOData>> GetEntities(ConnectionCredentials connectionCredentials, string procedure)
    {
        var cacheKey = GetODataCacheKey(connectionCredentials, procedure);

        // Refresh mode skips any cached value and rebuilds the entry from fresh data. With the
        // registration's flag, this happens on requests without $skip.
        if (refreshCache)
        {
            var entry = await decorated.GetEntities(connectionCredentials, procedure);
            cache.Set(cacheKey, entry, GetODataCacheEntryOptions());
            return entry;
        }

        return await cache.GetOrCreateAsync(cacheKey, async entry =>
        {
            SetODataCacheEntryOptions(entry);
            return await decorated.GetEntities(connectionCredentials, procedure);
        });
    }

    public async Task<RenlarelOData> GetSingleEntity(
        ConnectionCredentials connectionCredentials,
        string procedure, int key)
    {
        // Not cached here; the inner service reloads the full list to find the key.
        return await decorated.GetSingleEntity(connectionCredentials, procedure, key);
    }

    public async Task<IReadOnlyCollection<RenlarelOData>> PostEntity(
        ConnectionCredentials connectionCredentials,
        string procedure,
        dynamic postBody)
    {
        return await decorated.PostEntity(connectionCredentials, procedure, postBody);
    }

    public async Task<IReadOnlyCollection<RenlarelOData>> PostEntity(ConnectionCredentials connectionCredentials, string procedure, string postBody)
    {
        return await decorated.PostEntity(connectionCredentials, procedure, postBody);
    }

    private static string GetODataCacheKey(ConnectionCredentials connectionCredentials, string procedure)
    {
        // Example: server "S", cluster "C" and procedure "P" give the key "S/C/P". Other
        // credential fields do not affect the key.
        return $"{connectionCredentials.ServerName}/{connectionCredentials.ClusterName}/{procedure}";
    }

    private static void SetODataCacheEntryOptions(ICacheEntry entry)
    {
        var cacheEntryOptions = GetODataCacheEntryOptions();
        // Each entry counts as size 1 against any size limit the cache has. The refresh path and
        // the miss path use the same options.
        entry.Size = cacheEntryOptions.Size;
        entry.AbsoluteExpirationRelativeToNow = cacheEntryOptions.AbsoluteExpirationRelativeToNow;
    }

    private static MemoryCacheEntryOptions GetODataCacheEntryOptions()
    {
        return new MemoryCacheEntryOptions
        {
            AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(CacheExpirationInMinutes),
            Size = 1
        };
    }
}
