/*
 * Routes SQL work to the service for a data source type, chosen by an exact, case-sensitive match
 * on "MSSQL", "ODBC" or "ORACLE". It tests queries and returns their rows, runs statements that
 * return no rows, and builds CREATE TABLE statements from a sample record. Any other type throws
 * NotImplementedException.
 */
using RENLAREL.Models;
using RENLAREL.Models.Integration.DataSources;
using RENLAREL.Services.Integration.DataSources;

namespace RENLAREL.Services;
public class SqlQueryService : ISqlQueryService
{
    private readonly IClusterConnector _clusterConnector;
    private readonly IMsSqlService _msSqlService;
    private readonly IOdbcService _odbcService;
    private readonly IOracleService _oracleService;

    public SqlQueryService
    (
        IClusterConnector clusterConnector,
        IMsSqlService msSqlService,
        IOdbcService odbcService,
        IOracleService oracleService
    )
    {
        _clusterConnector = clusterConnector;
        _msSqlService = msSqlService;
        _odbcService = odbcService;
        _oracleService = oracleService;
    }

    /// <summary>
    /// The data source must not be null. Its connection string is built first and passed to the
    /// matching service, whose rows are collected in full and returned as a read-only list of
    /// dictionaries.
    /// </summary>
    public async Task<IReadOnlyCollection<IDictionary<string, object>>> TestSqlQuery(IDatabaseDataSource databaseDataSource, TestSqlQueryModel model)
    {
        ArgumentNullException.ThrowIfNull(databaseDataSource);

        string? connectionString = databaseDataSource.GetConnectionString();

        switch (databaseDataSource.SourceType)
        {
            case "ODBC":
                return (await _odbcService.TestODBCSqlQuery(connectionString, model).ToListAsync()).AsReadOnly();
            case "MSSQL":
                return (await _msSqlService.TestMSSQLSqlQuery(connectionString, model).ToListAsync()).AsReadOnly();
            case "ORACLE":
                return (await _oracleService.TestOracleSqlQuery(connectionString, model).ToListAsync()).AsReadOnly();
            default:
                throw new NotImplementedException($"The tests of the SQL query for the data source type {databaseDataSource.SourceType} have not been implemented");
        }
    }

    public async Task ExecuteNonQueryAsync(ConnectionCredentials connectionCredentials, string connectionString, string operation, string sourceType, int commandTimeout)
    {
        // MSSQL runs through the cluster connector with the caller's credentials, so
        // connectionString is not used for that type. ODBC and Oracle use connectionString and do
        // not use the credentials.
        switch (sourceType)
        {
            case "MSSQL":
                await _clusterConnector.ExecuteNonQueryAsync(connectionCredentials, operation, commandTimeout);
                break;
            case "ODBC":
                await _odbcService.ExecuteNonQueryAsync(connectionString, operation, commandTimeout);
                break;
            case "ORACLE":
                await _oracleService.ExecuteNonQueryAsync(connectionString, operation, commandTimeout);
                break;
            default:
                throw new NotImplementedException($"The execution of the SQL query for the data source type {sourceType} has not been implemented");
        }
    }

    /// <summary>
    /// resultRecordSet is a single record whose keys and values go to the target type's generator,
    /// which builds the statement for targetTableName.
    /// </summary>
    public string GenerateCreateTableStatement(IDictionary<string, object> resultRecordSet, string targetTableName, string targetSourceType)
    {
        switch (targetSourceType)
        {
            case "MSSQL":
                return _msSqlService.GenerateCreateTableStatement(resultRecordSet, targetTableName);
            case "ODBC":
                return _odbcService.GenerateCreateTableStatement(resultRecordSet, targetTableName);
            case "ORACLE":
                return _oracleService.GenerateCreateTableStatement(resultRecordSet, targetTableName);
            default:
                throw new NotImplementedException($"The generation of the create table statement for the data source type {targetSourceType} has not been implemented");
        }
    }
}
