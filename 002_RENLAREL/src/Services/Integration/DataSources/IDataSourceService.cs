/*
 * Declares data-source storage. Listing, fetching by ID, saving and deleting run asynchronously
 * with ConnectionCredentials. GetDefaultDataSource returns a DataSource for a server and a cluster
 * string, synchronously and without credentials.
 */
using RENLAREL.Models;
using RENLAREL.Models.Integration.DataSources;
using System.Collections.Generic;

namespace RENLAREL.Services.Integration.DataSources
{
    public interface IDataSourceService
    {
        Task<IReadOnlyCollection<DataSource>> GetAllDataSources(ConnectionCredentials connectionCredentials);

        Task<DataSource> GetDataSource(ConnectionCredentials connectionCredentials, string dataSourceID);

        Task<string> PostDataSource(ConnectionCredentials connectionCredentials, IDataSource dataSource);

        Task<ExecuteSqlCommandResult> DeleteDataSource(ConnectionCredentials connectionCredentials, string dataSourceID);

        DataSource GetDefaultDataSource(string server, string cluster);
    }
}
