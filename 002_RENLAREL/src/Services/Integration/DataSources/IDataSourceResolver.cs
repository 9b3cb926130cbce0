/*
 * Declares how data-source descriptions become IDataSource or IDatabaseDataSource instances. The
 * input can be a JObject, a DataSource model, or a source type plus connection-values JSON. Every
 * method is asynchronous and takes connection credentials first.
 */
using RENLAREL.Models;
using RENLAREL.Models.Integration.DataSources;
using Newtonsoft.Json.Linq;

namespace RENLAREL.Services.Integration.DataSources
{
    public interface IDataSourceResolver
    {
        Task<IDatabaseDataSource> ResolveDatabaseDataSource(ConnectionCredentials connectionCredentials, JObject dataSourceData);

        Task<IDataSource> ResolveDataSource(ConnectionCredentials connectionCredentials, JObject dataSourceData);

        /// <summary>
        /// Overload of the previous method that takes a DataSource model instead of raw JObject
        /// data.
        /// </summary>
        Task<IDataSource> ResolveDataSource(ConnectionCredentials connectionCredentials, DataSource dataSource);

        Task<IDataSource> DeserializeDataSourceConnection(ConnectionCredentials clusterCredentials, string sourceType, string connectionValuesJSON);

        Task<IDatabaseDataSource> GetDatabaseDataSource(ConnectionCredentials clusterCredentials, DataSource dataSource);
    }
}
