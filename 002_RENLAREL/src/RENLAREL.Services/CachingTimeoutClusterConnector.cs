/*
 * Wraps a ClusterConnector and forwards every IClusterConnector call to it, filling in a database
 * command timeout for the calls that take one. A timeout the caller supplies is passed on
 * unchanged. Otherwise GetRenlarelDatabaseCommandTimeout reads a per-credentials value from
 * IDbCommandTimeoutCache, and on a miss RetrieveAndCacheTimeout queries system.pGET_Setting
 * through this class's own Get and stores the result. The cache holds minutes, and both cached and
 * fetched values are multiplied by 60, so resolved timeouts reach the inner connector in seconds.
 * Calls with no timeout parameter pass straight through.
 */
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.Management.Common;
using Newtonsoft.Json;
using RENLAREL.Extensions;
using RENLAREL.Models;
using RENLAREL.Models.AppConfiguration;
using RENLAREL.Models.Tables;
using RENLAREL.Services.Cache;
using System.Data.Common;

namespace RENLAREL.Services;

public class CachingTimeoutClusterConnector : IClusterConnector
{
    /// <summary>
    /// Inner connector that does the real work; each public method delegates to it, changing at
    /// most the timeout argument.
    /// </summary>
    private readonly ClusterConnector _decorated;
    /// <summary>
    /// Holds timeouts in minutes, not seconds, per ConnectionCredentials; it is read in
    /// GetCachedExecutionTimeoutInSeconds and written only in RetrieveAndCacheTimeout.
    /// </summary>
    private readonly IDbCommandTimeoutCache _dbCommandTimeoutCache;

    public CachingTimeoutClusterConnector(ClusterConnector decorated, IDbCommandTimeoutCache dbCommandTimeoutCache)
    {
        _decorated = decorated;
        _dbCommandTimeoutCache = dbCommandTimeoutCache;
    }

    public string GetConnectionString(ConnectionCredentials connectionCredentials)
    {
        return _decorated.GetConnectionString(connectionCredentials);
    }

    public string GetConnectionString(ConnectionCredentials connectionCredentials, string customConnectionString)
    {
        return _decorated.GetConnectionString(connectionCredentials, customConnectionString);
    }

    public string GetConnectionString(ConnectionCredentials connectionCredentials, DatabaseServer databaseServer)
    {
        return _decorated.GetConnectionString(connectionCredentials, databaseServer);
    }

    public string GetConnectionString(ConnectionCredentials connectionCredentials, DatabaseServerAuthorization authorization)
    {
        return _decorated.GetConnectionString(connectionCredentials, authorization);
    }

    /// <summary>
    /// The timeout is awaited before the inner call starts, so on a cache miss a settings query
    /// runs first; each method with a commandTimeout parameter repeats this pattern.
    /// </summary>
    public async Task<int> GetStatusCode(ConnectionCredentials connectionCredentials, string operation, object parameters, int? commandTimeout = null, CancellationToken ct = default)
    {
        return await _decorated.GetStatusCode(connectionCredentials, operation, parameters, await GetRenlarelDatabaseCommandTimeout(connectionCredentials, commandTimeout), ct);
    }

    public async Task<ExecuteSqlCommandResult> ExecuteAsync(ConnectionCredentials connectionCredentials, string operation, object parameters, SqlCommandOutputParams[] outputParameters = null, int? commandTimeout = null, CancellationToken ct = default, bool useDefaultUsername = true)
    {
        return await _decorated.ExecuteAsync(connectionCredentials, operation, parameters, outputParameters, await GetRenlarelDatabaseCommandTimeout(connectionCredentials, commandTimeout), ct, useDefaultUsername);
    }

    public async Task<IReadOnlyCollection<ExecuteSqlCommandResult>> ExecuteNonQueryAsync(ConnectionCredentials connectionCredentials, string operation, int? commandTimeout = null, CancellationToken ct = default, IDictionary<string, object> parameters = null)
    {
        return await _decorated.ExecuteNonQueryAsync(connectionCredentials, operation, await GetRenlarelDatabaseCommandTimeout(connectionCredentials, commandTimeout), ct, parameters);
    }

    public async Task<GetStoredProcedureResult<IReadOnlyCollection<IDictionary<string, object>>>> ExecuteQueryAsync(ConnectionCredentials connectionCredentials, string sqlQuery, CancellationToken ct, int? commandTimeout = null)
    {
        return await _decorated.ExecuteQueryAsync(connectionCredentials, sqlQuery, ct, await GetRenlarelDatabaseCommandTimeout(connectionCredentials, commandTimeout));
    }

    public async Task<GetStoredProcedureResult<IReadOnlyCollection<DataSet>>> GetDataSets(ConnectionCredentials connectionCredentials, string sqlQuery, CancellationToken ct, int? commandTimeout = null, IDictionary<string, object> parameters = null)
    {
        return await _decorated.GetDataSets(connectionCredentials, sqlQuery, ct, await GetRenlarelDatabaseCommandTimeout(connectionCredentials, commandTimeout), parameters);
    }

    public async Task<GetStoredProcedureResult<IReadOnlyCollection<IDictionary<string, object>>>> GetDyn(ConnectionCredentials connectionCredentials, string operation, object parameters, int? commandTimeout = null, CancellationToken ct = default)
    {
        return await _decorated.GetDyn(connectionCredentials, operation, parameters, await GetRenlarelDatabaseCommandTimeout(connectionCredentials, commandTimeout), ct);
    }

    public async Task<GetStoredProcedureResult<T>> Get<T>(ConnectionCredentials connectionCredentials, string operation, object parameters, int? commandTimeout = null, CancellationToken ct = default) where T : new()
    {
        return await _decorated.Get<T>(connectionCredentials, operation, parameters, await GetRenlarelDatabaseCommandTimeout(connectionCredentials, commandTimeout), ct);
    }

    public async Task<GetStoredProcedureResult<IReadOnlyCollection<T>>> GetCollection<T>(ConnectionCredentials connectionCredentials, string connectionString, string operation, object parameters, int? commandTimeout = null, CancellationToken ct = default) where T : new()
    {
        // After this line commandTimeout is never null, so the cache and the settings query are
        // bypassed and 2 is handed on as is, without the minutes-to-seconds conversion used for
        // the fallback in RetrieveAndCacheTimeout.
        commandTimeout ??= 2;
        return await _decorated.GetCollection<T>(connectionCredentials, connectionString, operation, parameters, await GetRenlarelDatabaseCommandTimeout(connectionCredentials, commandTimeout), ct);
    }

    public async Task<GetStoredProcedureResult<IReadOnlyCollection<T>>> GetCollection<T>(ConnectionCredentials connectionCredentials, string operation, object parameters, int? commandTimeout = null, CancellationToken ct = default) where T : new()
    {
        return await _decorated.GetCollection<T>(connectionCredentials, operation, parameters, await GetRenlarelDatabaseCommandTimeout(connectionCredentials, commandTimeout), ct);
    }

    public IAsyncEnumerable<IDictionary<string, object>> GetTableData(ConnectionCredentials connectionCredentials, string tableName, int? commandTimeout = null, int rowCount = 100)
    {
        // The method returns IAsyncEnumerable and is not async, so the timeout is resolved by
        // blocking on Result before the stream is returned; on a cache miss this call waits for
        // the settings query.
        int renlarelCommandTimeout = GetRenlarelDatabaseCommandTimeout(connectionCredentials, commandTimeout).Result;

        return _decorated.GetTableData(connectionCredentials, tableName, renlarelCommandTimeout, rowCount);
    }

    /// <summary>
    /// Forwarded with no timeout handling. TableExists, TableHasIdentityColumns, TruncateTable, the
    /// bulk copy and TestConnection calls below are forwarded the same way.
    /// </summary>
    public async Task<GetStoredProcedureResult<IReadOnlyCollection<IDictionary<string, Type>>>> GetSqlScriptResultSchemas(ConnectionCredentials connectionCredentials, string sqlScript)
    {
        return await _decorated.GetSqlScriptResultSchemas(connectionCredentials, sqlScript);
    }

    public async Task<bool> TableExists(ConnectionCredentials connectionCredentials, string tableName)
    {
        return await _decorated.TableExists(connectionCredentials, tableName);
    }

    public IAsyncEnumerable<bool> TableHasIdentityColumns(ConnectionCredentials connectionCredentials, string tableName)
    {
        return _decorated.TableHasIdentityColumns(connectionCredentials, tableName);
    }

    public async Task TruncateTable(ConnectionCredentials connectionCredentials, string tableName, CancellationToken ct)
    {
        await _decorated.TruncateTable(connectionCredentials, tableName, ct);
    }

    public async Task<SqlCommand> PrepareCommand(ConnectionCredentials connectionCredentials, SqlConnection connection, string operation, object parameters, string username, int? commandTimeout = null, CancellationToken ct = default)
    {
        return await _decorated.PrepareCommand(connectionCredentials, connection, operation, parameters, username, await GetRenlarelDatabaseCommandTimeout(connectionCredentials, commandTimeout), ct);
    }

    public async Task<SqlCommand> PrepareCommand(ConnectionCredentials connectionCredentials, SqlConnection connection, string operation, object parameters, int? commandTimeout = null, CancellationToken ct = default)
    {
        return await _decorated.PrepareCommand(connectionCredentials, connection, operation, parameters, await GetRenlarelDatabaseCommandTimeout(connectionCredentials, commandTimeout), ct);
    }

    public async Task<(DbConnection connection, DbDataReader dataReader)> GetDBDataReader(BulkCopyModel model, CancellationToken ct)
    {
        return await _decorated.GetDBDataReader(model, ct);
    }

    public async Task<int> ExecuteBulkCopy(BulkCopyModel model, DbDataReader dataReader, CancellationToken ct)
    {
        return await _decorated.ExecuteBulkCopy(model, dataReader, ct);
    }

    public async Task<string> TestConnection(ConnectionCredentials connectionCredentials)
    {
        return await _decorated.TestConnection(connectionCredentials);
    }

    public async Task<string> TestConnection(string connectionString)
    {
        return await _decorated.TestConnection(connectionString);
    }

    public async Task<ExecuteSqlCommandResult> ExecuteSqlScriptUsingSmoServer(string connectionString, int timeoutInSec, string sqlScript, DatabaseServerAuthorization databaseServerAuthorization = null, string serviceUser = null)
    {
        // timeoutInSec is the caller's value and is not resolved through the cache here.
        return await _decorated.ExecuteSqlScriptUsingSmoServer(connectionString, timeoutInSec, sqlScript, databaseServerAuthorization, serviceUser);
    }

    public void SetSqlInfoMessageHandler(Func<SqlInfoMessageEventArgs, Task> value)
    {
        _decorated.SetSqlInfoMessageHandler(value);
    }

    /// <summary>
    /// The ?? chain sets the precedence: an explicit commandTimeout wins, then the cache, then the
    /// settings query. Because ?? short-circuits, the cache is read only when no timeout is given
    /// and the query runs only on a miss. For example, null with 5 cached gives 300; null with an
    /// empty cache and no setting gives 120.
    /// </summary>
    private async Task<int> GetRenlarelDatabaseCommandTimeout(ConnectionCredentials connectionCredentials, int? commandTimeout = null)
    {
        return commandTimeout ?? GetCachedExecutionTimeoutInSeconds(connectionCredentials) ?? await RetrieveAndCacheTimeout(connectionCredentials, 2);
    }

    /// <summary>
    /// Returns null on a cache miss so the caller's ?? chain falls through to
    /// RetrieveAndCacheTimeout.
    /// </summary>
    private int? GetCachedExecutionTimeoutInSeconds(ConnectionCredentials connectionCredentials)
    {
        if (_dbCommandTimeoutCache.Get(connectionCredentials) is not { } timeout)
        {
            return null;
        }

        return ConvertTimeoutToSeconds(timeout);
    }

    /// <summary>
    /// Fetches the timeout in minutes from the server's settings, falling back to
    /// defaultTimeoutInMinutes, caches the minutes and returns seconds.
    /// </summary>
    private async Task<int> RetrieveAndCacheTimeout(ConnectionCredentials connectionCredentials, int defaultTimeoutInMinutes)
    {
        // Only ServerName and ClusterName are copied, and Username is fixed to "SQL" for the
        // settings query. The cache entry is still stored under the caller's credentials, not this
        // copy.
        ConnectionCredentials credentials = new()
        {
            ServerName = connectionCredentials.ServerName,
            ClusterName = connectionCredentials.ClusterName,
            Username = "SQL"
        };

        // The non-null timeout defaultTimeoutInMinutes * 60 (120 for the 2 passed in) makes the
        // nested Get resolve its timeout immediately, without reading the cache or re-entering
        // this method. The ?. yields null when ToData gives no row.
        long? valueInt = (await Get<TSettings>(credentials, "system.pGET_Setting", new
        {
            Name = "PlanningPreferencesCommandTimeoutPeriodMin"
        }, defaultTimeoutInMinutes * 60)
            .ToData())?.ValueInt;

        // A missing setting falls back to the default, so with the 2 passed in, 2 minutes is
        // cached.
        int timeout = (int)(valueInt ?? defaultTimeoutInMinutes);

        // The value is cached in minutes, matching what GetCachedExecutionTimeoutInSeconds expects
        // to convert.
        _dbCommandTimeoutCache.Set(connectionCredentials, timeout);

        return ConvertTimeoutToSeconds(timeout);
    }

    /// <summary>
    /// Converts minutes to seconds, for example 5 becomes 300.
    /// </summary>
    private static int ConvertTimeoutToSeconds(int timeout)
    {
        return timeout * 60;
    }
}
