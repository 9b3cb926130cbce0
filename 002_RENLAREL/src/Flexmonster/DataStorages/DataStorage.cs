using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using RENLAREL.Flexmonster.Parsers;

namespace RENLAREL.Flexmonster.DataStorages;

/// <summary>
/// Pivot data source rows in the app's memory cache, for <see cref="FlexmonsterOptions.DataStorageExpirationMinutes"/>.
/// </summary>
public class DataStorage : IDataStorage
{
    private const string CacheKeyPrefix = "flexmonster:";
    private readonly IMemoryCache _memoryCache;
    private readonly FlexmonsterOptions _options;

    public DataStorage(IMemoryCache memoryCache, IOptions<FlexmonsterOptions> options)
    {
        this._memoryCache = memoryCache;
        this._options = options.Value;
    }

    public async Task<IReadOnlyCollection<IDictionary<string, object>>> GetOrAdd(string index, IParser parser)
    {
        string cacheKey = CacheKeyPrefix + index;
        if (this._memoryCache.TryGetValue(cacheKey, out IReadOnlyCollection<IDictionary<string, object>> rows))
        {
            return rows;
        }

        rows = await parser.Parse(index);
        this._memoryCache.Set(cacheKey, rows, new MemoryCacheEntryOptions
        {
            Size = 1,
            AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(this._options.DataStorageExpirationMinutes)
        });

        return rows;
    }
}
