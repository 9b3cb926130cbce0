/*
 * Declares app configuration access. It reads the configured database servers, tests connections
 * to them either step by step or as a stream over a list of users, updates the app configuration,
 * and builds connection strings and database info.
 */
using RENLAREL.Models;
using RENLAREL.Models.AppConfiguration;

namespace RENLAREL.Services;

public interface IConfigurationService
{
    DatabaseServersList GetDatabaseServersList();

    IAsyncEnumerable<TestDatabaseConnectionResult> TestConnectionToServerDatabases(
        string server,
        DatabaseServer databaseServer,
        IEnumerable<string> users);
    
    Task<List<TestConnectionStep>>  TestConnectionToDatabase(ConnectionCredentials connectionCredentials, DatabaseServer databaseServer);
    
    void UpdateAppConfiguration(AppConfiguration updatedAppConfiguration);

    string GetConnectionString(string server, string cluster);
    /// <summary>
    /// infoLevel defaults to 1 and connectionString to null.
    /// </summary>
    Task<DbInfo> GetDbInfo(ConnectionCredentials connectionCredentials, int infoLevel = 1,string connectionString = null);
    public TestConnectionStep CheckDatabaseServerConnection(string connectionString);
}
