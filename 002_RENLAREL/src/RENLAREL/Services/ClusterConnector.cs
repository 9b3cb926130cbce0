using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.SqlServer.Management.Smo;
using RENLAREL.Exceptions;
using RENLAREL.Models;
using RENLAREL.Models.AppConfiguration;
using RENLAREL.Models.Controllers;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using RENLAREL.Constants;
using RENLAREL.Extensions;
using ConnectionCredentials = RENLAREL.Models.ConnectionCredentials;
using DataSet = RENLAREL.Models.DataSet;
using IConfiguration = Microsoft.Extensions.Configuration.IConfiguration;

namespace RENLAREL.Services;

/// <summary>
///     The <see cref="ClusterConnector"/> class is responsible for establishing and managing connections
///     to MSSQL database cluster.
/// </summary>
/// <remarks>
///     This class provides methods for executing SQL commands and stored procedures asynchronously,
///     considering the specifics of the clusters. It also includes methods for
///     preparing commands and extracting output parameters.
/// </remarks>
public class ClusterConnector : IClusterConnector
{
    private readonly IMsSqlService _msSqlService;
    private readonly IConfiguration _configuration;
    private Func<SqlInfoMessageEventArgs, Task>? sqlInfoMessageHandler;

    /// <summary>
    /// Initializes a new instance of the <see cref="ClusterConnector"/> class.
    /// </summary>
    public ClusterConnector(IMsSqlService msSqlService, IConfiguration configuration)
    {
        this._msSqlService = msSqlService;
        this._configuration = configuration;
    }

    /// <summary>
    /// This setter is used to set the delegate handler for SqlConnection.InfoMessage event.
    /// </summary>
    public void SetSqlInfoMessageHandler(Func<SqlInfoMessageEventArgs, Task>? value)
    {
        sqlInfoMessageHandler = value;
    }

    /// <summary>
    ///     This method composes connection string to specific database on cluster.
    /// </summary>
    /// <param name="connectionCredentials">
    ///     This object contains connection credentials.
    ///     Such as login, password and cluster name.
    /// </param>
    /// <exception cref="ArgumentNullException">
    ///     ConnectionCredentials is null.
    /// </exception>
    /// <returns>
    ///     A connection string which gives an access to the specific database.
    /// </returns>
    /// <seealso cref="ConnectionCredentials"/>
    public string GetConnectionString(ConnectionCredentials connectionCredentials)
    {
        ArgumentNullException.ThrowIfNull(connectionCredentials);

        var databaseServers = _configuration.GetSection("AppConfiguration:CoreSettings:DatabaseServers").Get<DatabaseServers>();

        databaseServers!.TryGetValue(connectionCredentials.ServerName, out var databaseServer);
        var connectionString = _msSqlService.GetConnectionStringToDatabase(connectionCredentials, databaseServer!);
        return GetConnectionStringWithInitialCatalog(connectionCredentials, connectionString);
    }

    public string GetConnectionString(ConnectionCredentials connectionCredentials, string customConnectionString)
    {
        ArgumentNullException.ThrowIfNull(connectionCredentials);
        ArgumentNullException.ThrowIfNull(customConnectionString);

        string connectionString = customConnectionString;
        return GetConnectionStringWithInitialCatalog(connectionCredentials, connectionString);
    }

    public string GetConnectionString(ConnectionCredentials connectionCredentials, DatabaseServer databaseServer)
    {
        ArgumentNullException.ThrowIfNull(connectionCredentials);
        ArgumentNullException.ThrowIfNull(databaseServer);

        var connectionString = _msSqlService.GetConnectionStringToDatabase(connectionCredentials, databaseServer);
        return GetConnectionStringWithInitialCatalog(connectionCredentials, connectionString);
    }

    public string GetConnectionString(ConnectionCredentials connectionCredentials, DatabaseServerAuthorization authorization)
    {
        var databaseServers = _configuration.GetSection("AppConfiguration:CoreSettings:DatabaseServers").Get<DatabaseServers>();

        var connectionString = databaseServers![connectionCredentials.ServerName]?.ConnectionString;

        var connectionStringParts = _msSqlService.DeserializeConnectionString(connectionString!);
        // user-defined authentication
        connectionStringParts.Remove("Integrated Security");
        connectionStringParts.Remove("Initial Catalog");
        connectionStringParts.Remove("User ID");
        connectionStringParts.Remove("Password");
        connectionStringParts.Remove("RunAs");
        connectionStringParts.Remove("AppId");

        switch (authorization.AuthenticationType)
        {
            case DatabaseServerAuthentication.WindowsAuthentication:
                connectionStringParts.Add("Integrated Security", "true");
                break;
            case DatabaseServerAuthentication.SqlServerAuthentication:
                connectionStringParts.Add("User ID", authorization.Username);
                connectionStringParts.Add("Password", authorization.Password);
                break;
            case DatabaseServerAuthentication.UserAssignedManagedIdentityAuthentication:
                // noop
                break;
        }

        connectionStringParts.Add("Initial Catalog", connectionCredentials.ClusterName);
        return _msSqlService.GetConnectionString(connectionStringParts);
    }

    /// <summary>
    ///     This method asynchronously executes an command on SQL Server with specified parameters.
    /// </summary>
    /// <param name="connectionCredentials">
    ///     Connection credentials is an object which contains
    ///     information about cluster. Such as login, password, cluster name.
    /// </param>
    /// <param name="operation">
    ///     Should be  determenistic name of the command.
    /// </param>
    /// <param name="parameters">
    ///     An object which contains additional parameters which will be passed to the
    ///     Stored Procedure as Input parameters.
    /// </param>
    /// <param name="commandTimeout">
    ///     Defines the number of seconds to wait for command execution.
    /// </param>
    /// <param name="ct">
    ///     Cancellation token is an object which checks continuously
    ///     whether flag with pending action (request cancellation) has been set to True or False
    ///     (fires event the list of whose subscribers are not empty).
    /// </param>
    /// <exception cref="RenlarelException">
    ///     SqlException: if an error has occurred during query or command execution.
    /// </exception>
    /// <returns>
    ///     Awaitable Task with the status code of the command.
    /// </returns>
    /// <seealso cref="SqlCommand"/>
    /// <seealso cref="ConnectionCredentials"/>
    /// <seealso cref="PrepareCommand"/>
    public async Task<int> GetStatusCode(
        ConnectionCredentials connectionCredentials,
        string operation,
        object parameters,
        int? commandTimeout = null,
        CancellationToken ct = default)
    {
        await using SqlConnection connection = await this._msSqlService.CreateSqlConnectionAsync(
            GetConnectionString(connectionCredentials));
        // if we don't have any custom message handlers, InfoMessage delegate will be nullified after all
        // subscriptions are done (so no memory leaking)
        string infoErrorMessage = string.Empty;
        connection.InfoMessage += (_, e) =>
        {
            sqlInfoMessageHandler?.Invoke(e);
            foreach (SqlError error in e.Errors)
            {
                if (this._msSqlService.IsSqlErrorClass(error))
                {
                    infoErrorMessage = error.Message;
                }
            }
        };

        await using SqlCommand command = await PrepareCommand(
            connectionCredentials, connection, operation, parameters, connectionCredentials.Username, commandTimeout, ct);

        await using SqlDataReader reader = await ExecuteReaderAsync(command, ct);
        await reader.CloseAsync();

        if (!String.IsNullOrEmpty(infoErrorMessage))
        {
            throw new RenlarelException(infoErrorMessage);
        }

        return ExtractStatusCode(command);
    }

    /// <summary>
    ///     This method asynchronously executes an command on SQL Server with specified parameters.
    /// </summary>
    /// <param name="connectionCredentials">
    ///     Connection credentials is an object which contains
    ///     information about cluster. Such as login, password, cluster name.
    /// </param>
    /// <param name="operation">
    ///     Should be  determenistic name of the command.
    /// </param>
    /// <param name="parameters">
    ///     An object which contains additional parameters which will be passed to the
    ///     Stored Procedure as Input parameters.
    /// </param>
    /// <param name="outputParameters">
    ///     A list of output parameters of the command.
    /// </param>
    /// <param name="commandTimeout">
    ///     Defines the number of seconds to wait for command execution.
    /// </param>
    /// <param name="ct">
    ///     Cancellation token is an object which checks continuously
    ///     whether flag with pending action (request cancellation) has been set to True or False
    ///     (fires event the list of whose subscribers are not empty).
    /// </param>
    /// <exception cref="RenlarelException">
    ///     SqlException: if an error has occurred during query or command execution.
    /// </exception>
    /// <returns>
    ///     Awaitable Task with <see cref="ExecuteSqlCommandResult"/> object.
    /// </returns>
    /// <seealso cref="SqlCommand"/>
    /// <seealso cref="ConnectionCredentials"/>
    /// <seealso cref="ExecuteSqlCommandResult"/>
    /// <seealso cref="PrepareCommand"/>
    public async Task<ExecuteSqlCommandResult> ExecuteAsync(
        ConnectionCredentials connectionCredentials,
        string operation,
        object parameters,
        SqlCommandOutputParams[]? outputParameters = null,
        int? commandTimeout = null,
        CancellationToken ct = default,
        bool useDefaultUsername = true)
    {
        await using SqlConnection connection = await this._msSqlService.CreateSqlConnectionAsync(
            GetConnectionString(connectionCredentials));
        // if we don't have any custom message handlers, InfoMessage delegate will be nullified after all
        // subscriptions are done (so no memory leaking)
        List<RenlarelMessage> sqlMessages = new();
        connection.InfoMessage += (_, e) =>
        {
            sqlInfoMessageHandler?.Invoke(e);
            sqlMessages.AddRange(e.Errors
                .Cast<SqlError>()
                .Select(error => new RenlarelMessage(error)));
        };

        await using SqlCommand command = useDefaultUsername
            ? await PrepareCommand(
            connectionCredentials, connection, operation, parameters, connectionCredentials.Username, commandTimeout, ct)
            : await PrepareCommand(
            connectionCredentials, connection, operation, parameters, commandTimeout, ct);

        AddOutputParameters(command, outputParameters);


        await command.ExecuteNonQueryAsync(ct);

        var statusCode = ExtractStatusCode(command);

        var outputValues = GetOutputValues(command, outputParameters);

        return (new ExecuteSqlCommandResult(statusCode, operation, sqlMessages, outputValues));
    }

    /// <summary>
    ///     This method asynchronously executes an command on SQL Server.
    /// </summary>
    /// <param name="connectionCredentials">
    ///     Connection credentials is an object which contains
    ///     information about cluster. Such as login, password, cluster name.
    /// </param>
    /// <param name="operation">
    ///     Should contain the text commands to execute.
    /// </param>
    /// <param name="commandTimeout">
    ///     Defines the number of seconds to wait for command execution.
    /// </param>
    /// <param name="ct">
    ///     Cancellation token is an object which checks continuously
    ///     whether flag with pending action (request cancellation) has been set to True or False
    ///     (fires event the list of whose subscribers are not empty).
    /// </param>
    /// <param name="parameters">
    ///     The parameters (name and value) of the text commands.
    /// </param>
    /// <exception cref="RenlarelException">
    ///     SqlException: if an error has occurred during query or command execution.
    /// </exception>
    /// <returns>
    ///     Awaitable Task with <see cref="IReadOnlyCollection{ExecuteSqlCommandResult}"/> object.
    /// </returns>
    /// <seealso cref="SqlCommand"/>
    /// <seealso cref="ConnectionCredentials"/>
    /// <seealso cref="ExecuteSqlCommandResult"/>
    /// <seealso cref="PrepareCommand"/>
    public async Task<IReadOnlyCollection<ExecuteSqlCommandResult>> ExecuteNonQueryAsync(
        ConnectionCredentials connectionCredentials,
        string operation,
        int? commandTimeout = null,
        CancellationToken ct = default,
        IDictionary<string, object> parameters = null)
    {
        await using SqlConnection connection = await this._msSqlService.CreateSqlConnectionAsync(
            GetConnectionString(connectionCredentials));
        // if we don't have any custom message handlers, InfoMessage delegate will be nullified after all
        // subscriptions are done (so no memory leaking)
        List<RenlarelMessage> sqlMessages = new();
        List<ExecuteSqlCommandResult> results = new();
        connection.InfoMessage += (object _, SqlInfoMessageEventArgs e) =>
        {
            sqlInfoMessageHandler?.Invoke(e);
            sqlMessages.AddRange(e.Errors
                .Cast<SqlError>()
                .Select(error => new RenlarelMessage(error)));
        };

        var commands = this._msSqlService.GetSqlCommands(operation);

        foreach (string command in commands)
        {
            await using SqlCommand sqlCommand = await PrepareTextCommand(connection, command, commandTimeout, ct);
            parameters?.ToList().ForEach(parameter => sqlCommand.Parameters.AddWithValue(parameter.Key, parameter.Value));

            try
            {
                await sqlCommand.ExecuteNonQueryAsync(ct);

                var result = new ExecuteSqlCommandResult(StatusCodes.Status200OK, operation, sqlMessages, new Dictionary<SqlCommandOutputParams, string>());
                results.Add(result);
            }
            finally
            {
                sqlMessages.Clear();
            }
        }

        await connection.CloseAsync();
        return results;
    }

    /// <summary>
    ///     This method asynchronously executes specific <seealso cref="SqlCommand"/> command and
    ///     then returns a collection of objects which represent the dynamic SQL result.
    /// </summary>
    /// <param name="connectionCredentials">
    ///     An object which contains all cluster properties.
    /// </param>
    /// <param name="operation">
    ///     A string which represents SQL sqlCommand such as i.e. 'usp_getCatalog_v3'.
    /// </param>
    /// <param name="parameters">
    ///     An object which has all parameters which the operation needs in order to return data.
    /// </param>
    /// <param name="commandTimeout">
    ///     Defines the number of seconds to wait for command execution.
    /// </param>
    /// <param name="ct">
    ///     An object of type <see cref="CancellationToken"/> which is responsible for notifying if a
    ///     job should be cancelled.
    /// </param>
    /// <exception cref="RenlarelException">
    ///     SqlException: if an error has occurred during query or command execution.
    /// </exception>
    /// <returns>
    ///     Awaitable task of type <see cref="IReadOnlyCollection{T}"/> where T is an
    ///     IDictionary key is a column name and value is an object.
    /// </returns>
    /// <seealso cref="RenlarelException"/>
    /// <seealso cref="PrepareCommand"/>
    public async Task<GetStoredProcedureResult<IReadOnlyCollection<IDictionary<string, dynamic>>>> GetDyn(
        ConnectionCredentials connectionCredentials,
        string operation,
        object parameters,
        int? commandTimeout = null,
        CancellationToken ct = default)
    {
        await using SqlConnection connection = await this._msSqlService.CreateSqlConnectionAsync(
            GetConnectionString(connectionCredentials));
        // if we don't have any custom message handlers, InfoMessage delegate will be nullified after all
        // subscriptions are done (so no memory leaking)
        var sqlMessages = new List<RenlarelMessage>();
        connection.InfoMessage += (_, e) =>
        {
            sqlInfoMessageHandler?.Invoke(e);
            sqlMessages.AddRange(e.Errors
                .Cast<SqlError>()
                .Select(error => new RenlarelMessage(error)));
        };

        await using SqlCommand command = await PrepareCommand(
            connectionCredentials, connection, operation, parameters, connectionCredentials.Username, commandTimeout, ct);


        await using SqlDataReader reader = await ExecuteReaderAsync(command, ct);

        var entities = new List<IDictionary<string, dynamic>>();
        while (await reader.ReadAsync(ct))
        {
            var row = new Dictionary<string, dynamic>();
            for (var i = 0; i < reader.FieldCount; i++)
            {
                string column = reader.GetName(i);
                row.Add(column, reader[column]);
            }

            entities.Add(row);
        }

        await reader.NextResultAsync(ct);

        if (!reader.IsClosed)
        {
            await reader.CloseAsync();
        }

        var statusCode = ExtractStatusCode(command);

        return new GetStoredProcedureResult<IReadOnlyCollection<IDictionary<string, dynamic>>>(
            statusCode,
            operation,
            sqlMessages,
            entities);
    }

    /// <summary>
    ///     This method asynchronously executes specific <seealso cref="SqlCommand"/> command and returns T.
    /// </summary>
    /// <param name="connectionCredentials">
    ///     An object which contains all cluster properties.
    /// </param>
    /// <param name="operation">
    ///     A string which represents SQL sqlCommand such as i.e. 'usp_getCatalog_v3'.
    /// </param>
    /// <param name="parameters">
    ///     An object which has all parameters which the operation needs in order to return data.
    /// </param>
    /// <param name="commandTimeout">
    ///     Defines the number of seconds to wait for command execution.
    /// </param>
    /// <param name="ct">
    ///     An object of type <see cref="CancellationToken"/> which is responsible for notifying if a
    ///     job should be cancelled.
    /// </param>
    /// <typeparam name="T">
    ///     Entity model.
    /// </typeparam>
    /// <exception cref="RenlarelException">
    ///     SqlException: if an error has occurred during query or command execution.
    /// </exception>
    /// <returns>
    ///     Awaitable task of type <see cref="T"/> where T is a regular entity model.
    /// </returns>
    /// <seealso cref="RenlarelException"/>
    /// <seealso cref="PrepareCommand"/>
    public async Task<GetStoredProcedureResult<T>> Get<T>(
        ConnectionCredentials connectionCredentials,
        string operation,
        object parameters,
        int? commandTimeout = null,
        CancellationToken ct = default) where T : new()
    {
        await using SqlConnection connection = await this._msSqlService.CreateSqlConnectionAsync(
            GetConnectionString(connectionCredentials));
        // if we don't have any custom message handlers, InfoMessage delegate will be nullified after all
        // subscriptions are done (so no memory leaking)
        var sqlMessages = new List<RenlarelMessage>();
        connection.InfoMessage += (_, e) =>
        {
            sqlInfoMessageHandler?.Invoke(e);
            sqlMessages.AddRange(e.Errors
                .Cast<SqlError>()
                .Select(error => new RenlarelMessage(error)));
        };

        await using SqlCommand command = await PrepareCommand(
            connectionCredentials, connection, operation, parameters, connectionCredentials.Username, commandTimeout, ct);

        await using SqlDataReader reader = await ExecuteReaderAsync(command, ct);

        T entity = default!;
        if (await reader.ReadAsync(ct))
        {
            entity = new();
            for (var i = 0; i < reader.FieldCount; i++)
            {
                string columnName = reader.GetName(i);
                var columnValue = reader[columnName];
                try
                {
                    typeof(T)
                        .GetProperty(columnName, BindingFlags.Public | BindingFlags.IgnoreCase | BindingFlags.Instance)!
                        .SetValue(entity, columnValue == DBNull.Value ? default : columnValue);
                }
                catch (Exception ex)
                {
                    throw new RenlarelException(
                        $"{operation}: failed to set a property: {typeof(T).Name}.{columnName} ({columnValue.GetType().Name})", ex);
                }
            }

            SetDateTimeKindToUtc(entity);
        }

        await reader.NextResultAsync(ct);

        if (!reader.IsClosed)
        {
            await reader.CloseAsync();
        }

        var statusCode = ExtractStatusCode(command);

        return new GetStoredProcedureResult<T>(
            statusCode, operation, sqlMessages, entity);
    }

    /// <summary>
    ///     This method asynchronously executes specific <seealso cref="SqlCommand"/> command and returns
    ///     a collection of Ts.
    /// </summary>
    /// <param name="connectionCredentials">
    ///     An object which contains all cluster properties.
    /// </param>
    /// <param name="connectionString">
    ///     A connection string to the database where a stored procedure needs to be executed
    /// </param>
    /// <param name="operation">
    ///     A string which represents SQL sqlCommand such as i.e. 'usp_getCatalog_v3'.
    /// </param>
    /// <param name="parameters">
    ///     An object which has all parameters which the operation needs in order to return data.
    /// </param>
    /// <param name="commandTimeout">
    ///     Defines the number of seconds to wait for command execution.
    /// </param>
    /// <param name="ct">
    ///     An object of type <see cref="CancellationToken"/> which is responsible for notifying if a
    ///     job should be cancelled.
    /// </param>
    /// <typeparam name="T">
    ///     Entity model.
    /// </typeparam>
    /// <exception cref="RenlarelException">
    ///     SqlException: if an error has occurred during query or command execution.
    /// </exception>
    /// <returns>
    ///     Awaitable task of type <see cref="IReadOnlyCollection{T}"/> where T is a regular entity model..
    /// </returns>
    /// <seealso cref="RenlarelException"/>
    /// <seealso cref="PrepareCommand"/>
    public async Task<GetStoredProcedureResult<IReadOnlyCollection<T>>> GetCollection<T>(
        ConnectionCredentials connectionCredentials,
        string connectionString,
        string operation,
        object parameters,
        int? commandTimeout = null,
        CancellationToken ct = default) where T : new()
    {
        await using SqlConnection connection = await this._msSqlService.CreateSqlConnectionAsync(
            GetConnectionString(connectionCredentials, connectionString));
        // if we don't have any custom message handlers, InfoMessage delegate will be nullified after all
        // subscriptions are done (so no memory leaking)
        var sqlMessages = new List<RenlarelMessage>();
        connection.InfoMessage += (_, e) =>
        {
            sqlInfoMessageHandler?.Invoke(e);
            sqlMessages.AddRange(e.Errors
                .Cast<SqlError>()
                .Select(error => new RenlarelMessage(error)));
        };

        await using SqlCommand command = await PrepareCommand(
            connectionCredentials, connection, operation, parameters, connectionCredentials.Username, commandTimeout, ct);

        await using SqlDataReader reader = await ExecuteReaderAsync(command, ct);

        var entities = new List<T>();
        while (await reader.ReadAsync(ct))
        {
            var entity = new T();
            for (var i = 0; i < reader.FieldCount; i++)
            {
                string columnName = reader.GetName(i);
                var columnValue = reader[columnName];
                try
                {
                    typeof(T)
                        .GetProperty(columnName)!
                        .SetValue(entity, columnValue == DBNull.Value ? default : columnValue);
                }
                catch (Exception ex)
                {
                    throw new RenlarelException(
                        $"{operation}: failed to set a property: {typeof(T).Name}.{columnName} ({columnValue.GetType().Name})", ex);
                }
            }

            SetDateTimeKindToUtc(entity);
            entities.Add(entity);
        }

        await reader.NextResultAsync(ct);

        if (!reader.IsClosed)
        {
            await reader.CloseAsync();
        }

        var statusCode = ExtractStatusCode(command);

        return new GetStoredProcedureResult<IReadOnlyCollection<T>>(
            statusCode, operation, sqlMessages, entities);
    }

    /// <summary>
    ///     This method asynchronously executes specific <seealso cref="SqlCommand"/> command and returns
    ///     a collection of Ts.
    /// </summary>
    /// <param name="connectionCredentials">
    ///     An object which contains all cluster properties.
    /// </param>
    /// <param name="operation">
    ///     A string which represents SQL sqlCommand such as i.e. 'usp_getCatalog_v3'.
    /// </param>
    /// <param name="parameters">
    ///     An object which has all parameters which the operation needs in order to return data.
    /// </param>
    /// <param name="commandTimeout">
    ///     Defines the number of seconds to wait for command execution.
    /// </param>
    /// <param name="ct">
    ///     An object of type <see cref="CancellationToken"/> which is responsible for notifying if a
    ///     job should be cancelled.
    /// </param>
    /// <typeparam name="T">
    ///     Entity model.
    /// </typeparam>
    /// <exception cref="RenlarelException">
    ///     SqlException: if an error has occurred during query or command execution.
    /// </exception>
    /// <returns>
    ///     Awaitable task of type <see cref="IReadOnlyCollection{T}"/> where T is a regular entity model..
    /// </returns>
    /// <seealso cref="RenlarelException"/>
    /// <seealso cref="PrepareCommand"/>
    public async Task<GetStoredProcedureResult<IReadOnlyCollection<T>>> GetCollection<T>(
        ConnectionCredentials connectionCredentials,
        string operation,
        object parameters,
        int? commandTimeout = null,
        CancellationToken ct = default) where T : new()
    {
        await using SqlConnection connection = await this._msSqlService.CreateSqlConnectionAsync(
            GetConnectionString(connectionCredentials));
        // if we don't have any custom message handlers, InfoMessage delegate will be nullified after all
        // subscriptions are done (so no memory leaking)
        var sqlMessages = new List<RenlarelMessage>();
        connection.InfoMessage += (_, e) =>
        {
            sqlInfoMessageHandler?.Invoke(e);
            sqlMessages.AddRange(e.Errors
                .Cast<SqlError>()
                .Select(error => new RenlarelMessage(error)));
        };

        await using SqlCommand command = await PrepareCommand(
            connectionCredentials, connection, operation, parameters, connectionCredentials.Username, commandTimeout, ct);

        await using SqlDataReader reader = await ExecuteReaderAsync(command, ct);

        var entities = new List<T>();
        while (await reader.ReadAsync(ct))
        {
            var entity = new T();
            for (var i = 0; i < reader.FieldCount; i++)
            {
                string columnName = reader.GetName(i);
                var columnValue = reader[columnName];
                try
                {
                    typeof(T)
                        .GetProperty(columnName, BindingFlags.Public | BindingFlags.IgnoreCase | BindingFlags.Instance)!
                        .SetValue(entity, columnValue == DBNull.Value ? default : columnValue);
                }
                catch (Exception ex)
                {
                    throw new RenlarelException(
                        $"{operation}: failed to set a property: {typeof(T).Name}.{columnName} ({columnValue.GetType().Name})", ex);
                }
            }

            SetDateTimeKindToUtc(entity);
            entities.Add(entity);
        }

        await reader.NextResultAsync(ct);

        if (!reader.IsClosed)
        {
            await reader.CloseAsync();
        }

        var statusCode = ExtractStatusCode(command);

        return new GetStoredProcedureResult<IReadOnlyCollection<T>>(
            statusCode, operation, sqlMessages, entities);
    }

    /// <summary>
    /// This method is supposed to return data from various tables.
    /// </summary>
    public async IAsyncEnumerable<IDictionary<string, dynamic>> GetTableData(
        ConnectionCredentials connectionCredentials,
        string tableName,
        int? commandTimeout = null,
        int rowCount = 100)
    {
        string tableNameParamName = "@TableName";
        string rowCountParamName = "@RowCount";

        //protect from SQL Injection Attack
        var selectQuery =
            $"DECLARE @objectId int = OBJECT_ID({tableNameParamName}); \n IF @objectId IS NULL THROW 50000, N'Invalid object name', 1; \n DECLARE @sqlSubsStr nvarchar(max) \n SET @sqlSubsStr = N'SELECT TOP (' + {rowCountParamName} + ') * FROM ' + QUOTENAME(OBJECT_SCHEMA_NAME(@objectId)) + N'.' + QUOTENAME(OBJECT_NAME(@objectId)) \n EXECUTE sp_executesql @sqlSubsStr";

        await using SqlConnection connection = await this._msSqlService.CreateSqlConnectionAsync(
            GetConnectionString(connectionCredentials));

        try
        {
            await using SqlCommand command = this._msSqlService.CreateRENLARELDatabaseSqlCommand(connection, selectQuery,
                commandTimeout);
            command.Parameters.AddWithValue(tableNameParamName, tableName);
            command.Parameters.AddWithValue(rowCountParamName, rowCount.ToString());

            await connection.OpenAsync();

            using SqlDataAdapter adapter = new(command);
            using DataTable table = new();
            adapter.Fill(table);
            var rows = table.AsEnumerable().ToList();
            var columns = table.Columns;

            if (rows.Count > 0)
            {
                foreach (DataRow row in rows)
                {
                    yield return row.Table.Columns.Cast<DataColumn>().ToDictionary(c => c.ColumnName, c => row[c]);
                }
            }
            else
            {
                //Returns Column Names with an empty string value
                yield return columns.Cast<DataColumn>().ToDictionary(c => c.ColumnName, _ => (dynamic)string.Empty);
            }
        }
        finally
        {
            await connection.CloseAsync();
        }
    }

    public async Task<GetStoredProcedureResult<IReadOnlyCollection<IDictionary<string, Type>>>> GetSqlScriptResultSchemas(
        ConnectionCredentials connectionCredentials,
        string sqlScript)
    {
        var emptySchema = new List<Dictionary<string, Type>>(new List<Dictionary<string, Type>>()
        {
            new Dictionary<string, Type>()
        });
        List<Dictionary<string, Type>> schemas = new();
        List<RenlarelMessage> sqlMessages = new();

        if (string.IsNullOrWhiteSpace(sqlScript))
        {
            return new GetStoredProcedureResult<IReadOnlyCollection<IDictionary<string, Type>>>(
                StatusCodes.Status200OK, sqlScript, sqlMessages, emptySchema);
        }

        try
        {
            await using SqlConnection connection = await _msSqlService.CreateSqlConnectionAsync(GetConnectionString(connectionCredentials));
            connection.InfoMessage += (_, e) =>
            {
                sqlInfoMessageHandler?.Invoke(e);
                sqlMessages.AddRange(e.Errors
                    .Cast<SqlError>()
                    .Select(error => new RenlarelMessage(error)));
            };

            await using SqlCommand command = _msSqlService.CreateRENLARELDatabaseSqlCommand(connection, sqlScript);

            await OpenConnection(connection);

            using System.Data.DataSet dataSet = new();
            {
                using SqlDataAdapter dataAdapter = new(command);

                dataAdapter.Fill(dataSet);

                foreach (DataTable data in dataSet.Tables)
                {
                    DataColumnCollection columns = data.Columns;
                    var schema = new Dictionary<string, Type>();
                    foreach (DataColumn info in columns)
                    {
                        schema.Add(info.ColumnName, info.DataType);
                    }
                    schemas.Add(schema);
                }
            }
        }
        catch (Exception ex)
        {
            throw new RenlarelException(ex.GetFullMessage());
        }

        //return the emptySchema if the schemas haven't been executed successfully
        var resultSchemas = schemas.Count <= 0 ? emptySchema : schemas;
        return new GetStoredProcedureResult<IReadOnlyCollection<IDictionary<string, Type>>>(
                StatusCodes.Status200OK, sqlScript, sqlMessages, resultSchemas);
    }

    public async Task<GetStoredProcedureResult<IReadOnlyCollection<IDictionary<string, dynamic>>>> ExecuteQueryAsync(
        ConnectionCredentials connectionCredentials,
        string sqlQuery,
        CancellationToken ct,
        int? commandTimeout)
    {
        List<RenlarelMessage> sqlMessages = new();
        List<IDictionary<string, dynamic>> result = new();
        SqlConnection connection = await _msSqlService.CreateSqlConnectionAsync(GetConnectionString(connectionCredentials));
        try
        {
            connection.InfoMessage += (_, e) =>
            {
                sqlInfoMessageHandler?.Invoke(e);
                sqlMessages.AddRange(e.Errors
                    .Cast<SqlError>()
                    .Select(error => new RenlarelMessage(error)));
            };

            await OpenConnection(connection, ct);
            IReadOnlyCollection<string> sqlCommands = _msSqlService.GetSqlCommands(sqlQuery);
            try
            {
                foreach (string command in sqlCommands)
                {
                    await using SqlCommand sqlCommand = _msSqlService.CreateRENLARELDatabaseSqlCommand(connection, command, commandTimeout);

                    await using SqlDataReader reader = await ExecuteReaderAsync(sqlCommand, ct);
                    while (await reader.ReadAsync(ct))
                    {
                        IDictionary<string, dynamic> row = new ExpandoObject();
                        for (var i = 0; i < reader.FieldCount; i++)
                        {
                            string column = reader.GetName(i);
                            row.Add(column, reader[column]);
                        }

                        result.Add(row);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new RenlarelException(ex.GetFullMessage());
            }
        }
        finally
        {
            await connection.DisposeAsync();
        }

        return new GetStoredProcedureResult<IReadOnlyCollection<IDictionary<string, dynamic>>>(
               StatusCodes.Status200OK, sqlQuery, sqlMessages, result);
    }

    public async Task<GetStoredProcedureResult<IReadOnlyCollection<DataSet>>> GetDataSets(
            ConnectionCredentials connectionCredentials,
            string sqlQuery,
            CancellationToken ct,
            int? commandTimeout = null,
            IDictionary<string, object> parameters = null)
    {
        List<RenlarelMessage> sqlMessages = new();
        List<DataSet> dataSets = new();
        SqlConnection connection = await _msSqlService.CreateSqlConnectionAsync(GetConnectionString(connectionCredentials));
        try
        {
            connection.InfoMessage += (_, e) =>
            {
                sqlInfoMessageHandler?.Invoke(e);
                sqlMessages.AddRange(e.Errors
                    .Cast<SqlError>()
                    .Select(error => new RenlarelMessage(error)));
            };

            await OpenConnection(connection, ct);
            IReadOnlyCollection<string> sqlCommands = _msSqlService.GetSqlCommands(sqlQuery);
            try
            {
                foreach (string command in sqlCommands)
                {
                    await using SqlCommand sqlCommand = _msSqlService.CreateRENLARELDatabaseSqlCommand(connection, command, commandTimeout);
                    parameters?.ToList().ForEach(parameter => sqlCommand.Parameters.AddWithValue(parameter.Key, parameter.Value));

                    await using SqlDataReader reader = await ExecuteReaderAsync(sqlCommand, ct);

                    do
                    {
                        List<IDictionary<string, dynamic>> result = new();
                        while (await reader.ReadAsync(ct))
                        {
                            IDictionary<string, dynamic> row = new ExpandoObject();
                            for (var i = 0; i < reader.FieldCount; i++)
                            {
                                string column = reader.GetName(i);
                                row.Add(column, reader[column]);
                            }

                            result.Add(row);
                        }

                        dataSets.Add(new DataSet(result));
                    }
                    while (await reader.NextResultAsync(ct));
                }
            }
            catch (Exception ex)
            {
                throw new RenlarelException(ex.GetFullMessage());
            }
        }
        finally
        {
            await connection.DisposeAsync();
        }

        return new GetStoredProcedureResult<IReadOnlyCollection<DataSet>>(
               StatusCodes.Status200OK, sqlQuery, sqlMessages, dataSets);
    }

    public async Task<bool> TableExists(ConnectionCredentials connectionCredentials, string tableName)
    {
        var tableExists = false;
        try
        {
            string tableNameParamName = "@TableName";
            //protect from SQL Injection Attack
            var selectQuery = GetTableColumnDefinitionDynamicSQLQuery(tableNameParamName);

            await using SqlConnection connection = await this._msSqlService.CreateSqlConnectionAsync(GetConnectionString(connectionCredentials));

            await using SqlCommand command = this._msSqlService.CreateRENLARELDatabaseSqlCommand(connection, selectQuery);
            command.Parameters.AddWithValue(tableNameParamName, tableName);


            await connection.OpenAsync();

            using SqlDataAdapter adapter = new(command);
            using DataTable table = new();
            adapter.Fill(table);
            DataColumnCollection? columns = table?.Columns;
            tableExists = columns.Count > 0;
        }
        catch
        {
            tableExists = false;
        }

        return tableExists;
    }

    public async IAsyncEnumerable<bool> TableHasIdentityColumns(
        ConnectionCredentials connectionCredentials,
        string tableName)
    {
        string tableNameParamName = "@TableName";

        string returnValAlias = "ReturnVal";
        //protect from SQL Injection Attack
        var selectQuery = $"IF((SELECT OBJECTPROPERTY(OBJECT_ID({tableNameParamName}), 'TableHasIdentity')) = 1) \n SELECT 1 AS {returnValAlias} \n ELSE \n SELECT 0 AS {returnValAlias}";


        await using SqlConnection connection = await this._msSqlService.CreateSqlConnectionAsync(
            GetConnectionString(connectionCredentials));
        {
            await using SqlCommand command = this._msSqlService.CreateRENLARELDatabaseSqlCommand(connection, selectQuery);
            command.Parameters.AddWithValue(tableNameParamName, tableName);


            await connection.OpenAsync();

            using SqlDataAdapter adapter = new(command);
            using DataTable table = new();

            adapter.Fill(table);

            DataRow row = table.AsEnumerable().FirstOrDefault();
            var result = (int)row[returnValAlias];

            bool tableHasIdentityColumn = result == 1 ? true : false;

            yield return tableHasIdentityColumn;
        }
    }

    public async Task TruncateTable(ConnectionCredentials connectionCredentials, string tableName, CancellationToken ct)
    {
        string tableNameParamName = "@TableName";
        string query = $"DECLARE @objectId int = OBJECT_ID({tableNameParamName}); \n IF @objectId IS NULL THROW 50000, N'Invalid object name', 1; \n DECLARE @sqlSubsStr nvarchar(max) = N'TRUNCATE TABLE ' + QUOTENAME(OBJECT_SCHEMA_NAME(@objectId)) + N'.' + QUOTENAME(OBJECT_NAME(@objectId)); \n EXECUTE sp_executesql @sqlSubsStr"; //protect from SQL Injection Attack


        await using SqlConnection connection = await _msSqlService.CreateSqlConnectionAsync(GetConnectionString(connectionCredentials));
        {
            await using SqlCommand command = _msSqlService.CreateRENLARELDatabaseSqlCommand(connection, query);
            command.Parameters.AddWithValue(tableNameParamName, tableName);

            await connection.OpenAsync(ct);
            await command.ExecuteNonQueryAsync(ct);
        }
    }

    /// <summary>
    ///     This method creates and returns a command based on sql connection.
    ///     It also sets up all parameters.
    /// </summary>
    /// <param name="connectionCredentials">
    ///     Connection credentials is an object which contains
    ///     information about cluster. Such as login, password, cluster name.
    /// </param>
    /// <param name="connection">
    ///     An object of <see cref="SqlConnection"/> which is a representation of an open
    ///     connection to a database based on cluster connection string.
    /// </param>
    /// <param name="operation">
    ///     Should be  determenistic name of the command.
    /// </param>
    /// <param name="parameters">
    ///     An object which contains additional parameters which will be passed to the
    ///     Stored Procedure as Input parameters.
    /// </param>
    /// <param name="username">
    ///     The name of the user, who is executing this operation.
    /// </param>
    /// <param name="commandTimeout">
    ///     Defines the number of seconds to wait for command execution.
    /// </param>
    /// <param name="ct">
    ///     Cancellation token is an object which checks continuously
    ///     whether flag with pending action (request cancellation) has been set to True or False
    ///     (fires event the list of whose subscribers are not empty).
    /// </param>
    /// <exception cref="ArgumentNullException">
    ///     SqlConnection is null.
    /// </exception>
    /// <returns>
    ///     Awaitable task of type  <see cref="SqlCommand"/>
    /// </returns>
    /// <seealso cref="operation"/>
    /// <seealso cref="SqlConnection"/>
    /// <seealso cref="ConnectionCredentials"/>
    public async Task<SqlCommand> PrepareCommand(
        ConnectionCredentials connectionCredentials,
        SqlConnection connection,
        string operation,
        object parameters,
        string username,
        int? commandTimeout = null,
        CancellationToken ct = default)
    {
        SqlCommand command = await PrepareCommand(connectionCredentials, connection, operation, parameters, commandTimeout, ct);

        if (!String.IsNullOrEmpty(username) && !command.Parameters.Contains("@Username"))
        {
            command.Parameters.Add(new SqlParameter("@Username", username));
        }

        return command;
    }

    /// <summary>
    /// This method prepares <see cref="SqlCommand"/>.
    /// </summary>
    /// <param name="connectionCredentials">
    /// This param <see cref="ConnectionCredentials"/> is an object where user should specify cluster name
    /// and connection string from the init.json file (db property) in order to find specific cluster in the list of clusters.
    /// </param>
    /// <param name="connection">
    /// This param <see cref="SqlConnection"/> is a representation of a spicific connection dependinng on
    /// a connection string.
    /// </param>
    /// <param name="operation">
    /// This param is a particular procedure name.
    /// </param>
    /// <param name="parameters">
    /// This param <see cref="object"/> represents input parameters such as ltEntityCrossReference, ltLookup, etc.
    /// </param>
    /// <param name="commandTimeout">
    /// This param <see cref="int"/> represents a timeout for a command.
    /// </param>
    /// <param name="ct">
    /// This param <see cref="CancellationToken"/> is an object which is responsible for task cancellation and checks
    /// if a job has been cancelled or not.
    /// </param>
    /// <returns>
    /// Awaitable task of type <see cref="SqlCommand"/>.
    /// </returns>
    /// <exception cref="ArgumentNullException">
    /// If SqlConnection is null.
    /// </exception>
    /// <seealso cref="ConnectionCredentials"/>
    /// <seealso cref="SqlConnection"/>
    /// <seealso cref="SqlCommand"/>
    public async Task<SqlCommand> PrepareCommand(
        ConnectionCredentials connectionCredentials,
        SqlConnection connection,
        string operation,
        object parameters,
        int? commandTimeout = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(connection);

        SqlCommand command = this._msSqlService.CreateRENLARELDatabaseSqlCommand(connection, operation, commandTimeout);
        command.CommandType = CommandType.StoredProcedure;

        if (parameters is ExpandoObject)
        {
            var propertyWithValue = parameters as IDictionary<string, dynamic>;
            foreach (string propertyName in propertyWithValue.Keys)
            {
                command.Parameters.Add(new SqlParameter("@" + propertyName, SqlDbType.NVarChar)
                {
                    Value = propertyWithValue[propertyName]
                });
            }
        }
        else
        {
            /*
             * Add parameters to command, which will be passed to the stored procedure.
             */
            List<PropertyInfo?> props = parameters.GetType().GetProperties().ToList();
            props.ForEach(p => command.Parameters.Add(new SqlParameter("@" + p.Name, GetParameterType(p))
            {
                Value = p.GetValue(parameters)
            }));
        }

        var returnParam = new SqlParameter
        {
            ParameterName = "ReturnVal",
            SqlDbType = SqlDbType.Int,
            Direction = ParameterDirection.ReturnValue
        };

        command.Parameters.Add(returnParam);

        await OpenConnection(connection, ct);

        return command;
    }

    /// <summary>
    ///     The function returns an opened SqlDataReader of the provided model with the MSSQL data source being open.
    /// </summary>
    public async Task<(DbConnection, DbDataReader)> GetDBDataReader(BulkCopyModel model, CancellationToken ct)
    {
        SqlTransaction? transaction = null;
        SqlConnection? sourceConnection = null;
        try
        {
            BulkCopyOptions options = model.Options ?? new BulkCopyOptions { Timeout = RENLAREL.Constants.ClusterConnector.CommandTimeoutInSeconds };

            sourceConnection = await _msSqlService.CreateSqlConnectionAsync(model.SourceConnectionString!);

            Func<SqlInfoMessageEventArgs, Task>? messageHandler = model.SqlInfoMessageHandler ?? sqlInfoMessageHandler;
            if (messageHandler != null)
            {
                sourceConnection.InfoMessage += async (_, e) => await messageHandler(e); //this setter is responsible for logging info messages from the database
            }

            if (sourceConnection.State == ConnectionState.Closed)
            {
                await sourceConnection.OpenAsync();
            }

            //Create transaction to avoid executing query twice:
            transaction = sourceConnection.BeginTransaction();

            SqlCommand command = new(model.SourceSqlScript, sourceConnection)
            {
                CommandTimeout = options.Timeout,
                Transaction = transaction
            };

            await command.ExecuteScalarAsync(ct);

            //Rollback transaction before, so the query can be executed twice
            await transaction.RollbackAsync(ct);

            var reader = await command.ExecuteReaderAsync(ct);

            return (sourceConnection, reader);
        }
        catch (Exception ex)
        {
            Log.Error(ex, $"Error when creating the data reader for the MSSQL data source: ");
            try
            {
                if (transaction != null)
                {
                    await transaction.RollbackAsync(ct);
                }
            }
            finally
            {
                if (sourceConnection != null)
                {
                    await sourceConnection.DisposeAsync();
                }
            }

            throw;
        }
    }

    /// <summary>
    ///     The function peforms a bulk copy of data from a provided data reader to a MSSQL database based on the given model.
    /// </summary>
    public async Task<int> ExecuteBulkCopy(
        BulkCopyModel model,
        DbDataReader dataReader,
        CancellationToken ct)
    {
        string exceptionMessage;
        try
        {
            var rowCount = 0;

            BulkCopyOptions options = model.Options ?? new BulkCopyOptions
            {
                Timeout = RENLAREL.Constants.ClusterConnector.CommandTimeoutInSeconds
            };

            using RENLARELDataReader columnNameReader = new(dataReader, null, model.CustomColumns);

            var sourceColumnNames = Enumerable.Range(0, columnNameReader.FieldCount).Select(i => columnNameReader.GetName(i)).ToList();
            var targetConnectionString = model.TargetConnectionString;
            List<string> destinationColumnNames;
            if (model.TargetConnectionCredentials != null)
            {
                targetConnectionString = GetConnectionString(model.TargetConnectionCredentials);
                destinationColumnNames = await this._msSqlService.GetTableColumnInfo(targetConnectionString, model.TargetTableName!)
                    .Select(column => column.Name)
                    .ToListAsync(ct);
            }
            else
            {
                destinationColumnNames = await this._msSqlService.GetTableColumnInfo(model.TargetConnectionString!, model.TargetTableName!)
                    .Select(column => column.Name)
                    .ToListAsync(ct);
            }

            var columnNameCollations = sourceColumnNames
                .Where(columnName => destinationColumnNames.Contains(columnName, StringComparer.OrdinalIgnoreCase))
                .ToDictionary(
                columnName => columnName,
                _ => "Latin1_General_CI_AS");

            using var collationOverrideDataReader = new RENLARELDataReader(dataReader, columnNameCollations, model.CustomColumns);
            // bulk copy doesn't support collation cast.
            await using SqlConnection targetConnection = await this._msSqlService.CreateSqlConnectionAsync(targetConnectionString!);
            await targetConnection.OpenAsync();

            using SqlBulkCopy bulkCopy = new(
                targetConnection,
                SqlBulkCopyOptions.TableLock,
                null)
            {
                DestinationTableName = model.TargetTableName,
                EnableStreaming = true,
                BatchSize = options.BatchSize,
                BulkCopyTimeout = options.Timeout
            };

            bulkCopy.SqlRowsCopied += (_, eventArgs) =>
            {
                if (ct.IsCancellationRequested)
                {
                    eventArgs.Abort = true;
                }
            };

            foreach (var columnName in sourceColumnNames)
            {
                string? targetColumnName = destinationColumnNames.FirstOrDefault(destinationColumnName => destinationColumnName.Equals(columnName, StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrEmpty(targetColumnName))
                {
                    bulkCopy.ColumnMappings.Add(new SqlBulkCopyColumnMapping(columnName, targetColumnName));
                }
            }

            while (collationOverrideDataReader.HasRows())
            {
                await bulkCopy.WriteToServerAsync(collationOverrideDataReader, ct);
                rowCount += bulkCopy.RowsCopied;
                await collationOverrideDataReader.NextResultAsync(ct);
            }

            return rowCount;
        }
        catch (Exception ex)
        {
            exceptionMessage = $"Error when bulk copying data from the data source to the target database {model.TargetTableName}: ";
            Log.Error(ex, exceptionMessage);
            throw new RenlarelException(exceptionMessage, ex);
        }
    }

    /// <summary>
    /// This method is used to test SQL DB connection and returns a connection status.
    /// </summary>
    public async Task<string?> TestConnection(ConnectionCredentials connectionCredentials)
    {
        string connectionString = GetConnectionString(connectionCredentials);
        string? result = await TestConnection(connectionString);
        return result;
    }

    /// <summary>
    /// This method is used to test SQL DB connection and returns a connection status.
    /// This method is return the depth inner exception when the connection is failed
    /// Or return null when it is succeed
    /// </summary>
    public async Task<string?> TestConnection(string connectionString)
    {
        await using SqlConnection connection = await this._msSqlService.CreateSqlConnectionAsync(connectionString);
        try
        {
            await connection.OpenAsync();
        }
        catch (SqlException e)
        {
            Log.Error($"An SQL Exception occurred while testing connection to MS SQL Server: {e.Message}");
            var result = e.Number switch
            {
                -1 => "Maybe the instance is misspelled (ErrorCode -1)",
                53 => "The database server couldn't be found or is not reachable (ErrorCode 53)",
                1225 => "The port is wrong, the SQL Browser isn't started or the TCP/IP protocol is deactivated (ErrorCode 1225)",
                4060 => "The database is not reachable or couldn't be opened (ErrorCode 4060)",
                _ => e.Message,
            };
            return result;
        }
        catch (Exception e)
        {
            Log.Error($"An Exception occured while testing connection to MS SQL Server: {e.Message}");
            return e.Message;
        }
        return connection.State != ConnectionState.Open
            ? @"Couldn't open connection for unknown reason"
            : null;
    }

    public async Task<ExecuteSqlCommandResult> ExecuteSqlScriptUsingSmoServer(
        string connectionString,
        int timeoutInSec,
        string sqlScript,
        DatabaseServerAuthorization? databaseServerAuthorization = null,
        string? serviceUser = null)
    {
        if (string.IsNullOrWhiteSpace(sqlScript))
        {
            throw new RenlarelException("SQL script cannot be empty");
        }

        await using SqlConnection connection = await _msSqlService.CreateSqlConnectionAsync(connectionString);
        Server server = _msSqlService.GetServer(connection, databaseServerAuthorization, serviceUser, timeoutInSec);

        try
        {
            server.ConnectionContext.ExecuteNonQuery(sqlScript);
        }
        catch (Exception ex)
        {
            throw new RenlarelException(ex.GetFullMessage());
        }

        return new ExecuteSqlCommandResult()
        {
            StatusCode = StatusCodes.Status200OK
        };
    }

    private static async Task OpenConnection(SqlConnection connection, CancellationToken ct = default)
    {
        connection.FireInfoMessageEventOnUserErrors = true;
        try
        {
            await connection.OpenAsync(ct);
            await using SqlCommand setCommand = new("SET ARITHABORT ON;", connection);
            await setCommand.ExecuteNonQueryAsync(ct);
        }
        catch (SqlException sqlEx)
        {
            //trying to open connection to a database, which doesn't exist yet (maybe creation is necessary)
            if (sqlEx.Number != 4060)
            {
                throw new RenlarelException("An error occurred while trying to open connection for database operation", sqlEx);
            }
        }
    }

    private async Task<SqlCommand> PrepareTextCommand(
        SqlConnection connection,
        string operation,
        int? commandTimeout,
        CancellationToken ct = default)
    {
        SqlCommand sqlCommand = this._msSqlService.CreateRENLARELDatabaseSqlCommand(connection, operation, commandTimeout);
        sqlCommand.CommandType = CommandType.Text;

        if (connection.State != ConnectionState.Open)
        {
            await OpenConnection(connection, ct);
        }

        return sqlCommand;
    }

    // Since this is sometimes called within a transaction on the same connection, care must be taken to ensure
    // the underlying connection is released as soon as possible - hence the sequential access tip in the docs:
    // https://docs.microsoft.com/en-us/sql/connect/ado-net/async-sequential-access?view=sql-server-ver15
    private static async Task<SqlDataReader> ExecuteReaderAsync(SqlCommand command, CancellationToken ct)
    {
        return await ExecuteReaderBase(command.ExecuteReaderAsync, ct);
    }

    private static T ExecuteReaderBase<T>(
        Func<CommandBehavior, CancellationToken, T> executeReader,
        CancellationToken ct)
    {
        try
        {
            return executeReader(CommandBehavior.SequentialAccess, ct);
        }
        catch (SqlException ex)
        {
            Log.Error(ex, "Error when using ExecuteReader: ");
            throw new RenlarelException("Error when using ExecuteReader: ", ex);
        }
    }

    private static SqlDbType GetParameterType(PropertyInfo propertyInfo)
    {
        var type = SqlDbType.NVarChar;
        switch (propertyInfo.PropertyType.Name)
        {
            case "Byte[]":
                type = SqlDbType.VarBinary;
                break;
        }

        return type;
    }

    private static void AddOutputParameters(SqlCommand command, SqlCommandOutputParams[]? outputParameters)
    {
        if (outputParameters == null)
        {
            return;
        }
        foreach (SqlCommandOutputParams outputParameter in outputParameters)
        {
            SqlParameter param = new()
            {
                ParameterName = GetOutputParameterName(outputParameter),
                SqlDbType = SqlDbType.NVarChar,
                Size = 50,
                Direction = ParameterDirection.Output
            };
            command.Parameters.Add(param);
        }
    }

    private static Dictionary<SqlCommandOutputParams, string> GetOutputValues(SqlCommand command, SqlCommandOutputParams[]? outputParameters)
    {
        Dictionary<SqlCommandOutputParams, string> outputValues = new();
        if (outputParameters == null)
        {
            return outputValues;
        }
        foreach (SqlCommandOutputParams outputParameter in outputParameters)
        {
            string? value = command.Parameters[GetOutputParameterName(outputParameter)]?.Value?.ToString();
            if (value != null)
            {
                outputValues.Add(outputParameter, value);
            }
        }
        return outputValues;
    }

    private static string GetOutputParameterName(SqlCommandOutputParams param)
    {
        return $"@{param}";
    }

    private static string GetTableColumnDefinitionDynamicSQLQuery(string tableNameParamName)
    {
        return $"DECLARE @objectId int = OBJECT_ID({tableNameParamName}); \n IF @objectId IS NULL THROW 50000, N'Invalid object name', 1; \n DECLARE @sqlSubsStr nvarchar(max) \n SET @sqlSubsStr = N'SELECT * FROM ' + QUOTENAME(OBJECT_SCHEMA_NAME(@objectId)) + N'.' + QUOTENAME(OBJECT_NAME(@objectId)) + ' WHERE 1 = 0' \n EXECUTE sp_executesql @sqlSubsStr";
    }

    private static void SetDateTimeKindToUtc<T>(T entity)
    {
        entity.SetDateTimeKindToUtc();
    }

    /// <summary>
    /// All stored procedures should cover success and failure cases and return its statuses as specific codes.
    /// For example, 200 it means that SP performed successfully. 500 it means that condition hasn't been met
    /// and some specific logic hasn't ben implemented. This code helps to keep track of the results.
    /// The status message can be extracted from the GetStoredProcedureResult.
    /// </summary>
    /// <param name="command">Represents an SQL output param from the request to the database</param>
    /// <returns>Status code of execution SQL command</returns>
    private static int ExtractStatusCode(SqlCommand command)
    {
        int code = StatusCodes.Status500InternalServerError;
        if (int.TryParse(command.Parameters["ReturnVal"]?.Value?.ToString(), out int value))
        {
            code = value;
        }

        return code;
    }

    private static string GetConnectionStringWithInitialCatalog(
    ConnectionCredentials connectionCredentials,
    string? connectionString)
    {
        if (connectionString == null || !connectionString.Contains("Initial Catalog", StringComparison.OrdinalIgnoreCase))
        {
            return $"{connectionString};Initial Catalog={connectionCredentials.ClusterName};Workstation ID={connectionCredentials.Username};";
        }

        return connectionString;
    }
}
