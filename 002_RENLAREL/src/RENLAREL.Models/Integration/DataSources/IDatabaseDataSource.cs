namespace RENLAREL.Models.Integration.DataSources;

/// <summary>
/// A data source reached through a database connection string.
/// </summary>
public interface IDatabaseDataSource : IDataSource
{
    string GetConnectionString();

    /// <summary>
    /// Names of the databases on the data source's server.
    /// </summary>
    Task<List<string>> GetAllDatabasesAsync();

    /// <summary>
    /// Opens a connection to the data source with the given connection string.
    /// </summary>
    Task<System.Data.Common.DbConnection> CreateAndOpenDataSourceConnection(string sourceConnectionString);
}
