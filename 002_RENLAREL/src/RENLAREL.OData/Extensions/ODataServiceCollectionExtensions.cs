/*
 * Registers the OData service per request as a caching decorator wrapped around the cluster-backed
 * service, taking the HTTP context accessor, connector and memory cache from the container.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using RENLAREL.OData.Services;
using RENLAREL.Services;

namespace RENLAREL.OData.Extensions;

public static class ODataServiceCollectionExtensions
{
    public static IServiceCollection AddRenlarelODataService(
        this IServiceCollection services)
    {
        return services.AddScoped<IODataService>(provider =>
        {
            var httpContextAccessor = provider.GetService<IHttpContextAccessor>();
            var clusterConnector = provider.GetService<IClusterConnector>();
            var memoryCache = provider.GetService<IMemoryCache>();

            var odata = new ODataService(clusterConnector);
            // The refresh flag is true when the current request has no $skip value, or when there
            // is no current request. A first-page request therefore reloads and re-caches the
            // data, while paged follow-up requests read the cached list.
            return new CachingODataService(odata, memoryCache,
                string.IsNullOrEmpty(httpContextAccessor.HttpContext?.Request.Query["$skip"]));
        });
    }
}
