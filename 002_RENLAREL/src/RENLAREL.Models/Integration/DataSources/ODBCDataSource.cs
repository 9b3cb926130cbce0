using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RENLAREL.Exceptions;
using RENLAREL.Extensions;
using RENLAREL.Models.Connectors;
using RENLAREL.Models.Integration.Companies;
using RENLAREL.Services.DatabaseSettings;
using Serilog;

namespace RENLAREL.Models.Integration.DataSources;

/// <summary>
///     Data source for database connected vie an ODBC DSN
/// </summary>
public class ODBCDataSource : IDatabaseDataSource
{
    /// <summary>
    /// The service and timeout are not serialized, so a deserialized instance only has them if they
    /// are supplied through the constructor.
    /// </summary>
    [JsonIgnore] private readonly IConnectorService _connectorService;

    public string DataSourceID { get; set; }
    public string DataSourceName { get; set; }

    /// <summary>
    ///     The DSN name which us configured on the local system
    /// </summary>
    public string DSN { get; set; }

    /// <summary>
    ///     Username to use when connecting to the Datasource, this can be skipped if it is configured in the DSN
    /// </summary>
    public string Username { get; set; }

    /// <summary>
    ///     Password to use when connecting to the Datasource, this can be skipped if it is configured in the DSN
    /// </summary>
    public string Password { get; set; }

    /// <summary>
    ///     Can be used to overwrite the connection string entirely
    /// </summary>
    public string CustomConnectionString { get; set; }

    /// <summary>
    ///     Hard coded to return ODBC
    /// </summary>
    public string SourceType => "ODBC";

    /// <summary>
    ///     In seconds
    /// </summary>
    [JsonIgnore]
    public int CommandTimeoutInSec { get; set; }

    /// <summary>
    /// These are the SQL Server system databases that GetAllDatabasesAsync leaves out.
    /// </summary>
    [JsonIgnore] private readonly List<string> SystemDatabases = new() { "master", "model", "msdb", "tempdb" };

    /// <summary>
    ///     ODBC implementation of IDataSource using an ODBC DSN
    /// </summary>
    public ODBCDataSource(IConnectorService connectorService, int commandTimeoutInSec)
    {
        _connectorService = connectorService;
        CommandTimeoutInSec = commandTimeoutInSec;
    }

    /// <inheritdoc />
    public async Task<string> GetCompaniesQuery(ConnectionCredentials connectionCredentials,
        string sourceSystemId, string moduleID = null)
    {
        var query = new GetConnectorQuery
        {
            SourceSystemId = sourceSystemId,
            SourceTypeId = SourceType,
            ModuleId = moduleID,
            QueryName = "GetCompanies"
        };

        var connectorQuery = await _connectorService.GetConnectorQuery(connectionCredentials, query).ToData();

        return connectorQuery.QuerySQL;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyCollection<Company>> GetAllCompaniesAsync(ConnectionCredentials connectionCredentials,
        string sourceSystemId, string moduleID = null)
    {
        var companyList = new List<Company>();

        await using OdbcConnection connection = new(GetConnectionString());
        try
        {
            connection.Open();
        }
        catch (Exception connectionError)
        {
            Log.Error($"Error when opening a connection to an ODBC Data Source: {connectionError.Message}");

            throw new RenlarelException($"Error when opening a connection to an ODBC Data Source: {connectionError.Message}");
        }

        // The query is looked up only after the connection has opened, so an unreachable DSN fails
        // before the connector service is called. A null or empty query yields an empty list
        // without running anything.
        var queryStr = await GetCompaniesQuery(connectionCredentials, sourceSystemId, moduleID);
        if (string.IsNullOrEmpty(queryStr))
            return companyList;

        await using OdbcCommand cmd = new(queryStr, connection);

        // Per ADO.NET, a timeout of 0 means the command waits without limit.
        cmd.CommandTimeout = CommandTimeoutInSec;
        try
        {
            await using DbDataReader dataReader = await cmd.ExecuteReaderAsync();
            while (await dataReader.ReadAsync())
            {
                var company = new Company
                {
                    CompanyID = GetStringValue(dataReader, "CompanyID"),
                    CompanyName = GetStringValue(dataReader, "CompanyName"),
                    FinancialYearBegin = TryParseInt(dataReader, "FinancialYearBegin"),
                    ChartsOfAccountsID = GetStringValue(dataReader, "ChartsOfAccountsID") ?? string.Empty,
                    AccountLength = TryParseInt(dataReader, "AccountLength"),
                    Currency = GetStringValue(dataReader, "Currency") ?? string.Empty,
                    CustomValuesJSON = GetStringValue(dataReader, "CustomValuesJSON") ?? "{}",
                    Description = GetStringValue(dataReader, "Description") ?? string.Empty
                };

                companyList.Add(company);
            }
        }
        catch (Exception exception)
        {
            Log.Error(exception, "Error when retrieving the companies from an ODBC Data Source: ");
            throw;
        }

        return companyList;
    }

    /// <summary>
    ///     Tries to parse an int from a reader, if it fails null will be returned
    /// </summary>
    private int? TryParseInt(DbDataReader reader, string columnName)
    {
        try
        {
            // A missing column (GetOrdinal throws), a NULL value (empty text) or a value like
            // "12.5" or "abc" all give null instead of an exception.
            return int.TryParse(reader.GetValue(reader.GetOrdinal(columnName)).ToString(), out var output) ? output : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    ///     Tries to get a string from a reader, if it fails null will be returned
    /// </summary>
    private string GetStringValue(DbDataReader reader, string columnName)
    {
        try
        {
            return reader.GetValue(reader.GetOrdinal(columnName)).ToString();
        }
        catch (Exception)
        {
            return null;
        }
    }

    public JObject GetJSONConnectionParam(string dataSourceID)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    ///     Tests to connect to the DSN to validate if all connection parameters are valid.
    /// </summary>
    /// <returns>returns null if no error was found, returns error message if error was found</returns>
    public string TestConnection()
    {
        using OdbcConnection connection = new();
        try
        {
            connection.ConnectionString = GetConnectionString();
            Log.Warning(
                $"===== ODBC connection string before trying to open the connection: '{connection.ConnectionString.ObfuscateConnectionStringPassword()}' =====");
            connection.Open();
        }
        catch (OdbcException odbcEx)
        {
            Log.Error(
                $"An ODBC Exception occurred while testing connection to ODBC Data Source: {odbcEx.Message}");
            return odbcEx.Message;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "An Exception occured while testing the connection to ODBC Data Source: ");
            return ex.Message;
        }

        // Opening without an exception normally leaves the state Open, and this check covers any
        // other outcome. A null result means success.
        return connection.State == ConnectionState.Open ? null : "Couldn't open the connection for an unknown reasons.";
    }

    /// <summary>
    ///     Returns the Connection string to connect to the DSN. But if the CustomConnectionString property has any value that
    ///     connection string will be returned instead
    /// </summary>
    public string GetConnectionString()
    {
        // A non-blank CustomConnectionString replaces the whole string, so DSN, Username and
        // Password are then ignored. A value of only whitespace counts as unset.
        if (!string.IsNullOrWhiteSpace(CustomConnectionString))
            return CustomConnectionString;

        // Blank Username or Password values are left out so that credentials stored in the DSN
        // apply. For example, DSN "Sales" with user "u" and no password gives "DSN=Sales;UID=u;".
        StringBuilder connectionString = new($"DSN={DSN};");

        if (!string.IsNullOrWhiteSpace(Username))
            connectionString.Append($"UID={Username};");

        if (!string.IsNullOrWhiteSpace(Password))
            connectionString.Append($"PWD={Password};");

        return connectionString.ToString();
    }

    public string GetJDBCConnectionString()
    {
        throw new NotImplementedException();
    }

    /// <summary>
    ///     Gets all databases except the ones in SystemDatabases list
    /// </summary>
    public async Task<List<string>> GetAllDatabasesAsync()
    {
        var databaseNames = new List<string>();

        await using OdbcConnection connection = new(GetConnectionString());
        try
        {
            await connection.OpenAsync();
        }
        catch (Exception connectionError)
        {
            Log.Error($"Error when opening connection to ODBC Data Source: {connectionError.Message}");
            // Failures return null rather than an empty list, so callers can tell an error apart
            // from a server that has only system databases.
            return null;
        }

        // sys.databases is a SQL Server catalog view, so this query only applies where the DSN
        // points at SQL Server.
        await using OdbcCommand cmd = new("SELECT name from sys.databases", connection);

        cmd.CommandTimeout = CommandTimeoutInSec;
        try
        {
            await using OdbcDataReader dataReader = cmd.ExecuteReader();
            while (await dataReader.ReadAsync())
            {
                var name = dataReader[0].ToString();

                // The match is exact and case-sensitive, so only these lowercase names are
                // filtered out.
                if (!SystemDatabases.Contains(name))
                    databaseNames.Add(name);
            }
        }
        catch (Exception e)
        {
            Log.Error($"Error when retrieving all databases from an ODBC Data Source: {e.Message}");
            return null;
        }

        return databaseNames;
    }

    /// <inheritdoc />
    public async Task<DbConnection> CreateAndOpenDataSourceConnection(string sourceConnectionString)
    {
        // The caller owns the returned open connection and must dispose it.
        var sourceConnection = new OdbcConnection(sourceConnectionString);
        await sourceConnection.OpenAsync();

        return sourceConnection;
    }
}
