using Microsoft.Extensions.DependencyInjection;

namespace RENLAREL.Services.Integration.DataSources
{
    /// <summary>
    /// Creates a new <see cref="DataSourceResolver"/> with the services of the given provider.
    /// </summary>
    public class DataSourceResolverFactory : IDataSourceResolverFactory
    {
        private readonly IServiceProvider _serviceProvider;

        public DataSourceResolverFactory(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public IDataSourceResolver GetDataSourceResolver()
        {
            return ActivatorUtilities.CreateInstance<DataSourceResolver>(_serviceProvider);
        }
    }
}
