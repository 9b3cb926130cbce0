/*
 * Runs stored procedures against SQL Server databases chosen by server and cluster name, and
 * streams result rows back as dictionaries or populated objects. Each call builds a connection
 * string from the configured server entry and prepares a stored-procedure command. Its parameters
 * come from an ExpandoObject or from an object's properties; the connection is then opened and
 * rows are read lazily with sequential access. The command timeout can come from a per-database
 * setting held in minutes. That value is cached under "server/cluster" and, on a miss, read
 * through system.pGET_Setting. Connection, command and reader are disposed only when enumeration
 * ends or the enumerator is disposed.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using RENLAREL.Models;
using RENLAREL.Models.AppConfiguration;
using RENLAREL.Models.Tables;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Reflection;

namespace RENLAREL.Services
{
    public class ODataClusterConnector : IODataClusterConnector
    {

        private readonly CoreSettings _coreSettings;
        private readonly ISqlService _sqlService;
        private readonly IDistributedCache _distributedCache;

        public ODataClusterConnector(IOptionsMonitor<CoreSettings> coreSettings, ISqlService sqlService, IDistributedCache distributedCache)
        {
            // CurrentValue is read once, so configuration changes made later are not seen by this
            // instance.
            _coreSettings = coreSettings.CurrentValue;
            _sqlService = sqlService;
            _distributedCache = distributedCache;
        }

        public IEnumerable<dynamic> GetDyn(ConnectionCredentials connectionCredentials, string operation, object parameters, bool useDatabaseOperationTimeout, int commandTimeout)
        {
            // Each returned row is an ExpandoObject, so it can be used as a dynamic object whose
            // members are the column names.
            return Get(connectionCredentials, operation, parameters, useDatabaseOperationTimeout, commandTimeout);
        }

        // Fill up a POCO with the values from the database. 
        private IEnumerable<T> Get<T>(ConnectionCredentials connectionCredentials, string operation, object parameters, bool useDatabaseOperationTimeout, int commandTimeout) where T : new()
        {
            // As an iterator, nothing runs until the first MoveNext; the connection is opened
            // inside PrepareCommand and closed when the using scope ends.
            using var connection = _sqlService.CreateSqlConnection(GetConnectionString(connectionCredentials));
            using var command = PrepareCommand(connectionCredentials, connection, operation, parameters, connectionCredentials.Username, useDatabaseOperationTimeout, commandTimeout);
            using var reader = ExecuteReader(command);

            while (reader.Read())
            {
                var item = new T();
                // Columns are visited in ascending ordinal order, which SequentialAccess requires,
                // since it forbids going back to an earlier column.
                for (var i = 0; i < reader.FieldCount; ++i)
                {
                    var name = reader.GetName(i);
                    var value = reader[name];
                    try
                    {
                        // GetProperty is case-sensitive, so each column name must exactly match a
                        // public property of T. A missing property gives null here, and the
                        // resulting exception is wrapped with the operation, type and column name.
                        typeof(T).GetProperty(name).SetValue(item, value != DBNull.Value ? value : default(T));
                    }
                    catch (Exception ex)
                    {
                        throw new Exception(
                            $"{operation}: failed to set a property: {typeof(T).Name}.{name} ({value.GetType().Name})", ex);
                    }
                }
                yield return item;
            }
        }

        // Return data wrapped in a dynamic object (no need for a POCO).
        private IEnumerable<IDictionary<string, dynamic>> Get(ConnectionCredentials connectionCredentials, string operation, object parameters, bool useDatabaseOperationTimeout, int commandTimeout)
        {
            using var connection = _sqlService.CreateSqlConnection(GetConnectionString(connectionCredentials));
            using var command = PrepareCommand(connectionCredentials, connection, operation, parameters, connectionCredentials.Username, useDatabaseOperationTimeout, commandTimeout);
            using var reader = ExecuteReader(command);

            while (reader.Read())
            {
                // The ExpandoObject viewed as a dictionary takes columns by runtime name. A
                // duplicate column name makes Add throw, and SQL NULLs stay as DBNull.Value.
                var item = new ExpandoObject() as IDictionary<string, dynamic>;
                for (var i = 0; i < reader.FieldCount; ++i)
                {
                    var name = reader.GetName(i);
                    item.Add(name, reader[name]);
                }
                yield return item;
            }
        }

        private string GetConnectionString(ConnectionCredentials connectionCredentials, string connectionString = null)
        {
            // Both callers pass only the credentials, so the connection string always comes from
            // the DatabaseServers entry for ServerName.
            string cs = string.IsNullOrEmpty(connectionString) ? _coreSettings.DatabaseServers[connectionCredentials.ServerName]?.ConnectionString : connectionString;
            // The check is a case-sensitive substring test. For example, "Server=x" becomes
            // "Server=x;Initial Catalog=C1;Workstation ID=user1;", so the cluster name picks the
            // database.
            if (!cs.Contains("Initial Catalog"))
            {
                return $"{cs};Initial Catalog={connectionCredentials.ClusterName};Workstation ID={connectionCredentials.Username};";
            }
            return cs;
        }

        private SqlCommand PrepareCommand(ConnectionCredentials connectionCredentials, SqlConnection connection, string operation, object parameters, string username, bool useDatabaseOperationTimeout, int commandTimeout)
        {
            var command = PrepareCommand(connectionCredentials, connection, operation, parameters, useDatabaseOperationTimeout, commandTimeout);

            if (!string.IsNullOrEmpty(username))
            {
                // @Username is added after the caller's parameters, so the procedure must accept
                // it whenever a username is set.
                command.Parameters.Add(new SqlParameter("@Username", username));
            }

            return command;
        }

        private SqlCommand PrepareCommand(ConnectionCredentials connectionCredentials, SqlConnection connection, string operation, object parameters, bool useDatabaseOperationTimeout, int commandTimeout)
        {
            var command = new SqlCommand(operation, connection)
            {
                CommandType = CommandType.StoredProcedure
            };

            // Every ExpandoObject value is sent as NVarChar, whatever its runtime type.
            if (parameters is ExpandoObject)
            {
                var expandoDictionary = parameters as IDictionary<string, object>;
                foreach (string key in expandoDictionary.Keys)
                {
                    command.Parameters.Add(new SqlParameter('@' + key, SqlDbType.NVarChar)
                    {
                        Value = expandoDictionary[key]
                    });
                }
            }
            else
            {
                // Every public property becomes a parameter named after it. A null parameters
                // object throws here.
                var propertyInfos = parameters.GetType().GetProperties().ToList();
                propertyInfos.ForEach(p =>
                {
                    command.Parameters.Add(new SqlParameter('@' + p.Name, GetParameterType(p))
                    {
                        Value = p.GetValue(parameters)
                    });
                });
            }

            // A ReturnValue-direction parameter receives the stored procedure's RETURN code after
            // execution.
            var sqlParameter = new SqlParameter
            {
                ParameterName = "ReturnVal",
                SqlDbType = SqlDbType.Int,
                Direction = ParameterDirection.ReturnValue
            };

            int timeoutInSeconds = commandTimeout;

            if (useDatabaseOperationTimeout)
            {
                // On a cache miss the setting is fetched through Get<TSettings> with
                // useDatabaseOperationTimeout false, so the lookup cannot recurse.
                timeoutInSeconds = GetCachedExecutionTimeoutInSeconds(connectionCredentials) ?? RetrieveAndCacheTimeout(connectionCredentials, commandTimeout);
            }

            command.CommandTimeout = timeoutInSeconds;

            command.Parameters.Add(sqlParameter);
            try
            {
                // The connection is opened here rather than in Get, and SET ARITHABORT ON is sent
                // on the same session before the real command runs.
                connection.Open();
                using var cmd = new SqlCommand("SET ARITHABORT ON;", connection);
                cmd.ExecuteNonQuery();
            }
            catch (SqlException ex)
            {
                // A SqlException whose Number is 4060 does not propagate, and the command is still
                // returned; any other number is rethrown.
                if (ex.Number != 4060)
                {
                    throw;
                }
            }
            return command;
        }

        private SqlDataReader ExecuteReader(SqlCommand command)
        {
            return ExecuteReaderBase(command.ExecuteReader);
        }

        private T ExecuteReaderBase<T>(Func<CommandBehavior, T> executeReader)
        {
            try
            {
                // SequentialAccess streams each row's columns in order instead of buffering the
                // whole row.
                return executeReader(CommandBehavior.SequentialAccess);
            }
            catch (SqlException ex)
            {
                // Only the message is logged; the bare throw keeps the original stack trace.
                Log.Error(ex.Message);
                throw;
            }
        }

        private SqlDbType GetParameterType(PropertyInfo propertyInfo)
        {
            var dataType = propertyInfo.PropertyType.Name;
            // The match is on the CLR type name, so byte[] maps to VarBinary and every other type,
            // such as int or DateTime, is sent as NVarChar.
            return dataType switch
            {
                "Byte[]" => SqlDbType.VarBinary,
                _ => SqlDbType.NVarChar,
            };
        }

        private int? GetCachedExecutionTimeoutInSeconds(ConnectionCredentials connectionCredentials)
        {
            var cachedBytes = _distributedCache.Get(connectionCredentials.ServerName + "/" + connectionCredentials.ClusterName);
            int? cachedExecutionTimeoutInSeconds = null;
            if (cachedBytes != null)
            {
                // The cache holds minutes as a 4-byte int in platform byte order; a cached 5
                // becomes 300 seconds.
                cachedExecutionTimeoutInSeconds = BitConverter.ToInt32(cachedBytes, 0) * 60;
            }
            return cachedExecutionTimeoutInSeconds;
        }

        private int RetrieveAndCacheTimeout(ConnectionCredentials connectionCredentials, int defaultTimeoutInMinutes)
        {
            // This copy sets Username to "SQL", so the settings call sends @Username=SQL and,
            // where the connection string gets built, uses Workstation ID=SQL.
            var connectionCredentialsForRenlarel = new ConnectionCredentials
            {
                ServerName = connectionCredentials.ServerName,
                ClusterName = connectionCredentials.ClusterName,
                Username = "SQL"
            };

            // FirstOrDefault reads only the first row and then disposes the enumerator, which
            // closes the connection. The lookup's own timeout is defaultTimeoutInMinutes * 60.
            var result = Get<TSettings>(connectionCredentialsForRenlarel, "system.pGET_Setting", new { Key = "DatabaseSettingsCommandTimeoutPeriodMin" }, false, defaultTimeoutInMinutes * 60)
                .FirstOrDefault();

            // With no row, or a null ValueInt, the default is used: a default of 30 caches 30 and
            // returns 1800 seconds.
            var databaseTimeoutInMinutes = (int)(result?.ValueInt ?? defaultTimeoutInMinutes);
            // The entry lives at most two hours, or 30 minutes without a read, and after that the
            // next call queries the setting again.
            var cachingOptions = new DistributedCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = TimeSpan.FromHours(2), // Maximum amount of time the cache entry can be in the cache before it expires
                SlidingExpiration = TimeSpan.FromMinutes(30) // Amount of time the cache entry can be idle before it expires
            };
            var bytesToStore = BitConverter.GetBytes(databaseTimeoutInMinutes);

            // The key has the same "server/cluster" form that GetCachedExecutionTimeoutInSeconds
            // reads, and the value is stored in minutes.
            _distributedCache.Set(connectionCredentials.ServerName + "/" + connectionCredentials.ClusterName, bytesToStore, cachingOptions);

            return databaseTimeoutInMinutes * 60;
        }
    }
}
