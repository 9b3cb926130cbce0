/*
 * Declares the operations for running SQL Server work described by ConnectionCredentials: building
 * connection strings, executing commands and queries, reading tables and schemas, bulk copying and
 * testing connections. Most members take the credentials first and accept an optional command
 * timeout and CancellationToken. Results come back wrapped in ExecuteSqlCommandResult or
 * GetStoredProcedureResult. Members returning IAsyncEnumerable are consumed by asynchronous
 * enumeration.
 */
using System.Data.Common;
using Microsoft.Data.SqlClient;
using RENLAREL.Models;
using RENLAREL.Models.AppConfiguration;

namespace RENLAREL.Services;

public interface IClusterConnector
{
    /// <summary>
    /// Each overload yields a connection string from the credentials, alone or combined with a
    /// custom string, a DatabaseServer or a DatabaseServerAuthorization.
    /// </summary>
    string GetConnectionString(ConnectionCredentials connectionCredentials);
    string GetConnectionString(ConnectionCredentials connectionCredentials, string customConnectionString);
    string GetConnectionString(ConnectionCredentials connectionCredentials, DatabaseServer databaseServer);

    string GetConnectionString(ConnectionCredentials connectionCredentials, DatabaseServerAuthorization authorization);

    /// <summary>
    /// Returns an int status for the operation; parameters is typed object, so callers may pass any
    /// shape.
    /// </summary>
    Task<int> GetStatusCode(ConnectionCredentials connectionCredentials, string operation,
        object parameters, int? commandTimeout = null, CancellationToken ct = default);

    /// <summary>
    /// useDefaultUsername defaults to true, and outputParameters may be omitted or null.
    /// </summary>
    Task<ExecuteSqlCommandResult> ExecuteAsync(ConnectionCredentials connectionCredentials, string operation,
        object parameters, SqlCommandOutputParams[]? outputParameters = null, int? commandTimeout = null,
        CancellationToken ct = default,
        bool useDefaultUsername = true);

    /// <summary>
    /// Yields a collection of results rather than one; parameters here is a name-to-value
    /// dictionary defaulting to null, unlike the object used by ExecuteAsync.
    /// </summary>
    Task<IReadOnlyCollection<ExecuteSqlCommandResult>> ExecuteNonQueryAsync(
        ConnectionCredentials connectionCredentials, string operation,
        int? commandTimeout = null, CancellationToken ct = default, IDictionary<string, object> parameters = null);

    Task<GetStoredProcedureResult<IReadOnlyCollection<IDictionary<string, object>>>> ExecuteQueryAsync(ConnectionCredentials connectionCredentials, string sqlQuery, CancellationToken ct = default, int? commandTimeout = null);

    Task<GetStoredProcedureResult<IReadOnlyCollection<DataSet>>> GetDataSets(ConnectionCredentials connectionCredentials, string sqlQuery, CancellationToken ct = default, int? commandTimeout = null, IDictionary<string, object> parameters = null);

    Task<GetStoredProcedureResult<IReadOnlyCollection<IDictionary<string, object>>>> GetDyn(
        ConnectionCredentials connectionCredentials, string operation,
        object parameters, int? commandTimeout = null, CancellationToken ct = default);

    /// <summary>
    /// The new() constraint lets an implementation construct T instances for the result.
    /// </summary>
    Task<GetStoredProcedureResult<T>> Get<T>(ConnectionCredentials connectionCredentials, string operation,
        object parameters, int? commandTimeout = null, CancellationToken ct = default)
        where T : new();

    Task<GetStoredProcedureResult<IReadOnlyCollection<T>>> GetCollection<T>(
        ConnectionCredentials connectionCredentials,
        string operation, object parameters, int? commandTimeout = null, CancellationToken ct = default)
        where T : new();

    /// <summary>
    /// Differs from the overload above only by an explicit connectionString passed alongside the
    /// credentials.
    /// </summary>
    Task<GetStoredProcedureResult<IReadOnlyCollection<T>>> GetCollection<T>(
        ConnectionCredentials connectionCredentials,
        string connectionString, string operation, object parameters, int? commandTimeout = null,
        CancellationToken ct = default)
        where T : new();

    /// <summary>
    /// rowCount defaults to 100, and no CancellationToken parameter is offered.
    /// </summary>
    IAsyncEnumerable<IDictionary<string, object>> GetTableData(
        ConnectionCredentials connectionCredentials,
        string tableName,
        int? commandTimeout = null,
        int rowCount = 100);


    /// <summary>
    /// Each entry in the result maps string keys to CLR Types.
    /// </summary>
    Task<GetStoredProcedureResult<IReadOnlyCollection<IDictionary<string, Type>>>> GetSqlScriptResultSchemas(
        ConnectionCredentials connectionCredentials,
        string sqlScript);

    Task<bool> TableExists(ConnectionCredentials connectionCredentials, string tableName);
    /// <summary>
    /// Yields a stream of bool values rather than a single Task&lt;bool&gt;.
    /// </summary>
    IAsyncEnumerable<bool> TableHasIdentityColumns(ConnectionCredentials connectionCredentials, string tableName);
    Task TruncateTable(ConnectionCredentials connectionCredentials, string tableName, CancellationToken ct);

    /// <summary>
    /// Both PrepareCommand overloads take a SqlConnection supplied by the caller; this one also
    /// takes an explicit username.
    /// </summary>
    Task<SqlCommand> PrepareCommand(
        ConnectionCredentials connectionCredentials,
        SqlConnection connection, string operation,
        object parameters,
        string username,
        int? commandTimeout = null,
        CancellationToken ct = default);

    Task<SqlCommand> PrepareCommand(
        ConnectionCredentials connectionCredentials,
        SqlConnection connection, string operation,
        object parameters,
        int? commandTimeout = null,
        CancellationToken ct = default);

    /// <summary>
    /// The returned DbDataReader matches the reader parameter of ExecuteBulkCopy, and its
    /// connection is handed back with it.
    /// </summary>
    Task<(DbConnection connection, DbDataReader dataReader)> GetDBDataReader(BulkCopyModel model,
        CancellationToken ct);

    Task<int> ExecuteBulkCopy(BulkCopyModel model, DbDataReader dataReader, CancellationToken ct);
    Task<string> TestConnection(ConnectionCredentials connectionCredentials);
    /// <summary>
    /// Accepts a raw connection string instead of credentials.
    /// </summary>
    Task<string> TestConnection(string connectionString);
    
    /// <summary>
    /// Uses a raw connection string and a timeout in seconds, with authorization and service user
    /// optional.
    /// </summary>
    Task<ExecuteSqlCommandResult> ExecuteSqlScriptUsingSmoServer(
        string connectionString,
        int timeoutInSec,
        string sqlScript,
        DatabaseServerAuthorization? databaseServerAuthorization = null,
        string? serviceUser = null);


    /// <summary>
    /// The handler type is nullable, so null is an accepted argument.
    /// </summary>
    void SetSqlInfoMessageHandler(Func<SqlInfoMessageEventArgs, Task>? value);}
