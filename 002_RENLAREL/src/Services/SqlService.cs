using RENLAREL.Models.DatabaseModels.SqlModels;
using System.Data;
using Azure.Core;
using Azure.Identity;
using Microsoft.Data.SqlClient;
using RENLAREL.Models.Integration;

namespace RENLAREL.Services;

/// <summary>
/// Contains helper methods for working with SQL.
/// </summary>
public class SqlService : ISqlService
{
    /// <summary>
    /// Creates a new SQL connection.
    /// </summary>
    /// <param name="connectionString">The connection string for the connection.</param>
    public async Task<SqlConnection> CreateSqlConnectionAsync(string connectionString)
    {
        IDictionary<string, string> connectionProperties = DeserializeConnectionString(connectionString);
        SqlConnection sqlConnection = new();

        if (this.UseUserManagedIdentity(connectionProperties))
        {
            DefaultAzureCredential credentials = new(new DefaultAzureCredentialOptions
            {
                ManagedIdentityClientId = connectionProperties["AppId"]
            });

            var accessToken = await credentials.GetTokenAsync(new TokenRequestContext(new[] { _scope }));
            sqlConnection.AccessToken = accessToken.Token;
            connectionProperties.Remove("RunAs");
            connectionProperties.Remove("AppId");
            sqlConnection.ConnectionString = this.GetConnectionString(connectionProperties);
        }
        else
        {
            sqlConnection.ConnectionString = connectionString;
        }

        return sqlConnection;
    }

    /// <summary>
    /// Creates a new RENLAREL custom SQL connection.
    /// </summary>
    /// <param name="connectionString">The connection string for the connection.</param>
    public async Task<SqlConnection> CreateRENLARELCustomSqlConnectionAsync(string connectionString)
    {
        IDictionary<string, string> connectionProperties = DeserializeConnectionString(connectionString);
        SqlConnection sqlConnection = new();

        if (this.UseUserManagedIdentity(connectionProperties))
        {
            DefaultAzureCredential credentials = new(new DefaultAzureCredentialOptions
            {
                ManagedIdentityClientId = connectionProperties["AppId"]
            });

            var accessToken = await credentials.GetTokenAsync(new TokenRequestContext(new[] { _scope }));
            sqlConnection.AccessToken = accessToken.Token;
            connectionProperties.Remove("RunAs");
            connectionProperties.Remove("AppId");
            sqlConnection.ConnectionString = this.GetConnectionString(connectionProperties);
        }
        else
        {
            sqlConnection.ConnectionString = connectionString;
        }

        return sqlConnection;
    }

    /// <summary>
    /// Creates a new SQL connection.
    /// </summary>
    /// <param name="connectionString">The connection string of the connection.</param>
    public SqlConnection CreateSqlConnection(string connectionString)
    {
        IDictionary<string, string> connectionProperties = DeserializeConnectionString(connectionString);
        SqlConnection sqlConnection = new();

        if (this.UseUserManagedIdentity(connectionProperties))
        {
            DefaultAzureCredential credentials = new(new DefaultAzureCredentialOptions
            {
                ManagedIdentityClientId = connectionProperties["AppId"]
            });

            var accessToken = credentials.GetToken(new TokenRequestContext(new[] { _scope }));
            sqlConnection.AccessToken = accessToken.Token;
            connectionProperties.Remove("RunAs");
            connectionProperties.Remove("AppId");
            sqlConnection.ConnectionString = this.GetConnectionString(connectionProperties);
        }
        else
        {
            sqlConnection.ConnectionString = connectionString;
        }

        return sqlConnection;
    }

    /// <summary>
    /// Sets the command timeout for the given <paramref name="command"/> to the specified <paramref name="timeout"/>.
    /// </summary>
    /// <param name="command">SQL server command.</param>
    /// <param name="timeout">Timeout value.</param>
    /// <param name="timeoutUnit">Timeout unit of the given <paramref name="timeout"/> value.</param>
    /// <returns>SQL server command with updated timeout value.</returns>
    public SqlCommand SetTimeoutForCommand(SqlCommand command, int timeout = 120, SqlTimeoutUnit timeoutUnit = SqlTimeoutUnit.Seconds)
    {
        command.CommandTimeout = GetTimeoutInSec(timeout, timeoutUnit);
        return command;
    }

    /// <summary>
    /// Test if we are able to connect to the given database.
    /// </summary>
    /// <param name="connectionString">The connection string of the database to test.</param>
    public bool TestSqlConnection(string connectionString)
    {
        SqlConnection? sqlConnection = null;

        try
        {
            using (sqlConnection = this.CreateSqlConnection(connectionString))
            {
                sqlConnection.Open();
                return true;
            }
        }
        catch (Exception)
        {
            throw;
        }
        finally
        {
            if (sqlConnection is not null && sqlConnection.State == System.Data.ConnectionState.Open)
            {
                sqlConnection.Close();
            }
        }
    }

    /// <summary>
    /// Custom asynchronous open for database connection.
    /// Gives up after <see cref="_timeoutForOpeningConnectionInMs"/> milliseconds.
    /// </summary>
    /// <param name="connection">Connection to open.</param>
    public async Task OpenRENLARELCustomConnection(SqlConnection connection)
    {
        try
        {
            CancellationTokenSource cancellationTokenSource = new CancellationTokenSource(_timeoutForOpeningConnectionInMs);

            await connection.OpenAsync(cancellationTokenSource.Token);
        }
        catch (Exception ex)
        {
            throw new Exception("Timeout for database connection exceeded.", ex);
        }
    }

    /// <summary>
    /// Custom asynchronous open for database connection.
    /// Gives up after <see cref="_timeoutForOpeningConnectionInMs"/> milliseconds.
    /// </summary>
    /// <param name="connection">Connection to open.</param>
    public async Task OpenConnection(SqlConnection connection)
    {
        try
        {
            CancellationTokenSource cancellationTokenSource = new CancellationTokenSource(_timeoutForOpeningConnectionInMs);

            await connection.OpenAsync(cancellationTokenSource.Token);
        }
        catch (Exception ex)
        {
            throw new Exception("Timeout for database connection exceeded.", ex);
        }
    }

    /// <summary>
    /// Applies given variables to an SQL script.
    /// </summary>
    /// <param name="sqlScript">SQL script to apply variables to.</param>
    /// <param name="variables">Variables which are then applied to the SQL script.</param>
    public string ApplyVariablesToSqlScript(string sqlScript, SqlScriptVariables variables)
    {
        foreach (var variable in variables)
        {
            sqlScript = sqlScript.Replace(variable.Key, variable.Value);
        }

        return sqlScript;
    }

    /// <summary>
    /// Extracts ETL period and period year values from ETL period syntax.
    /// </summary>
    /// <param name="etlStepPeriod">ETL period string syntax.</param>
    /// <returns>Tuple with first item as period and second item as period year.</returns>
    public Tuple<string, string> ExtractETLPeriodData(string etlStepPeriod)
    {
        int firstNChar = 4;

        return Tuple.Create(
            etlStepPeriod[..firstNChar],
            etlStepPeriod[firstNChar..]
        );
    }

    /// <summary>
    /// Deserializes SQL connection string to a dictionary.
    /// </summary>
    /// <param name="connectionString">Connection string to deserialize.</param>
    /// <returns>Deserialized SQL connection string as a dictionary.</returns>
    public IDictionary<string, string> DeserializeConnectionString(string connectionString)
    {
        return connectionString
                           .Split(';', StringSplitOptions.RemoveEmptyEntries)
                           .Select(x => x.Split('=', 2))
                           .ToDictionary(
                               x => x.First(),
                               x => x.Last(),
                               StringComparer.OrdinalIgnoreCase
                           );
    }

    private bool UseUserManagedIdentity(IDictionary<string, string> connectionString)
    {
        bool runAsPairExist = connectionString.Keys.Any(key => key.ToLower() == "runas");
        bool appIdPairExist = connectionString.Keys.Any(key => key.ToLower() == "appid")
            && connectionString.TryGetValue("AppId", out string? appIdValue);

        return runAsPairExist
            && appIdPairExist;
    }

    private string GetConnectionString(IDictionary<string, string> keyValues)
    {
        return string.Join(';', keyValues.Select(x => x.Key + "=" + x.Value));
    }

    private int GetTimeoutInSec(int timeout, SqlTimeoutUnit timeoutUnit)
    {
        if (timeoutUnit == SqlTimeoutUnit.Minutes)
        {
            return timeout * 60;
        }

        return timeout;
    }

    /// <summary>
    /// Database connection timeout value.
    /// After this value has passed, connection to the database is treated as unsuccessful.
    /// </summary>
    private const int _timeoutForOpeningConnectionInMs = 30000;

    private const string _scope = "https://database.windows.net/.default";
}
