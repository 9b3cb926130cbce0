/*
 * Caches per-user rights answers from IUserService in IMemoryCache for five minutes. Entries are
 * keyed by a right prefix, the credentials' user, server and cluster, and an optional planning
 * context. On a miss, the factory resolves IUserService from a new DI scope, which lets a scoped
 * service be used from this longer-lived object. InvalidateAll evicts every entry created so far
 * by cancelling the token they all watch, then swaps in a fresh token for later entries. The
 * application-admin check bypasses the cache.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using RENLAREL.Models;
using RENLAREL.Models.Planning;

namespace RENLAREL.Services.Cache;

public class UserRightsCache : IUserRightsCache, IDisposable
{
    private readonly IServiceProvider _serviceProvider;
    private readonly TimeSpan _cacheDuration = TimeSpan.FromMinutes(5);
    private readonly IMemoryCache _cache;
    private bool _disposed;
    /// <summary>
    /// Every cached entry registers this source's token at creation; InvalidateAll replaces it.
    /// </summary>
    private CancellationTokenSource _evictionCts = new();

    public UserRightsCache(IServiceProvider serviceProvider, IMemoryCache cache)
    {
        _serviceProvider = serviceProvider;
        _cache = cache;
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    ~UserRightsCache()
    {
        Dispose(false);
    }

    public bool IsApplicationAdmin()
    {
        // Not cached; a scope is created and the service asked on each call.
        return UseUserService(s => s.IsApplicationAdmin());
    }

    public Task<bool> IsDatabaseAdmin(ConnectionCredentials connectionCredentials)
    {
        ArgumentNullException.ThrowIfNull(connectionCredentials);
        var cacheKey = BuildCacheKey(connectionCredentials, "DatabaseAdministratorRight");
        return GetOrAddAsync(cacheKey, () => UseUserServiceAsync(s => s.IsDatabaseAdmin(connectionCredentials)));
    }

    public Task<bool> UserExists(ConnectionCredentials connectionCredentials, string username)
    {
        ArgumentNullException.ThrowIfNull(connectionCredentials);
        var cacheKey = BuildCacheKey(connectionCredentials, $"DatabaseAccessRight:{username}");
        return GetOrAddAsync(cacheKey, () => UseUserServiceAsync(s => s.UserExists(connectionCredentials, username)));
    }

    public Task<bool> HasReadRightsToPlanningObject(ConnectionCredentials connectionCredentials, PlanningContext planningContext)
    {
        ArgumentNullException.ThrowIfNull(connectionCredentials);
        var cacheKey = BuildCacheKey(connectionCredentials, "PlanningReadRight:", planningContext);
        return GetOrAddAsync(cacheKey, () => UseUserServiceAsync(s => s.HasReadRightsToPlanningObject(connectionCredentials, planningContext)));
    }

    public Task<bool> HasWriteRightsToPlanningObject(ConnectionCredentials connectionCredentials, PlanningContext planningContext)
    {
        ArgumentNullException.ThrowIfNull(connectionCredentials);
        var cacheKey = BuildCacheKey(connectionCredentials, "PlanningWriteRight:", planningContext);
        return GetOrAddAsync(cacheKey, () => UseUserServiceAsync(s => s.HasWriteRightsToPlanningObject(connectionCredentials, planningContext)));
    }

    public Task<string?> GetIntegrationRights(ConnectionCredentials connectionCredentials)
    {
        ArgumentNullException.ThrowIfNull(connectionCredentials);
        var cacheKey = BuildCacheKey(connectionCredentials, "IntegrationRight:");
        return GetOrAddAsync(cacheKey, () => UseUserServiceAsync(s => s.GetIntegrationRights(connectionCredentials)));
    }

    public void InvalidateAll()
    {
        // Cancel must come before Dispose, because cancelling a disposed source throws
        // ObjectDisposedException.
        _evictionCts.Cancel();
        _evictionCts.Dispose();
        _evictionCts = new CancellationTokenSource();
    }

    private Task<T?> GetOrAddAsync<T>(string cacheKey, Func<Task<T?>> factory)
    {
        return _cache.GetOrCreateAsync(cacheKey, async entry =>
        {
            entry.AbsoluteExpirationRelativeToNow = _cacheDuration;
            // When the cache has a SizeLimit, each entry counts as one unit; entries without a
            // Size would be rejected there.
            entry.Size = 1;
            // The token is read at creation, so an entry is evicted only by an InvalidateAll that
            // follows it.
            entry.AddExpirationToken(new CancellationChangeToken(_evictionCts.Token));
            // A null answer, such as from GetIntegrationRights, is cached like any other value. If
            // the factory throws, nothing is stored and the next call retries.
            var result = await factory();
            return result;
        })!;
    }

    private static string BuildCacheKey(ConnectionCredentials credentials, string prefix, PlanningContext? planningContext = null)
    {
        // Empty planning parts are skipped. User "u", server "s", cluster "c", factory "f",
        // product "p" and no product line give "PlanningReadRight::u:s:c:f:p", where the doubled
        // colon comes from the prefix's own trailing ":".
        var planningContextKeyPart 
            = ToKeyPart(planningContext?.Factory) 
              + ToKeyPart(planningContext?.ProductLine) 
              + ToKeyPart(planningContext?.Product);

        var cacheKey
            = $"{prefix}:{credentials.Username}:{credentials.ServerName}:{credentials.ClusterName}{planningContextKeyPart}";

        return cacheKey;

        static string ToKeyPart(string? value) => string.IsNullOrEmpty(value) ? string.Empty : $":{value}";
    }

    private T UseUserService<T>(Func<IUserService, T> call)
    {
        using var scope = _serviceProvider.CreateScope();
        return call(scope.ServiceProvider.GetRequiredService<IUserService>());
    }

    private async Task<T> UseUserServiceAsync<T>(Func<IUserService, Task<T>> call)
    {
        using var scope = _serviceProvider.CreateScope();
        // The await keeps the scope alive until the service call finishes; returning the task
        // unawaited would dispose the scope first.
        return await call(scope.ServiceProvider.GetRequiredService<IUserService>());
    }

    protected virtual void Dispose(bool disposing)
    {
        if (_disposed)
            return;

        // From the finalizer (disposing false) managed objects are left alone.
        if (disposing)
            _evictionCts?.Dispose();

        _disposed = true;
    }
}
