/*
 * Immutable description of one bulk copy. It holds the source (system type, connection string, SQL
 * script) and the target (system type and table, reached by credentials or by a connection
 * string). It also carries batch options, custom columns, and optional async handlers for info
 * messages from SQL Server, Oracle and ODBC connections. All properties are get-only, so every
 * value is fixed by the constructor.
 */
using System;
using System.Data.Odbc;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Oracle.ManagedDataAccess.Client;
using RENLAREL.Models.Integration;

namespace RENLAREL.Models
{
    public class BulkCopyModel
    {
        /// <summary>
        /// Only the first five arguments are required. The rest default to null, so the
        /// credentials, the target connection string, the options, the custom columns and any
        /// handler may be null when read.
        /// </summary>
        public BulkCopyModel(
            string sourceType,
            string sourceConnectionString,
            string sqlScriptWithVariables,
            string targetType,
            string targetTable,
            ConnectionCredentials targetConnectionCredentials = null,
            string targetConnectionString = null,
            BulkCopyOptions bulkCopyOptions = null,
            CustomColumns customColumns = null,
            Func<SqlInfoMessageEventArgs, Task> sqlInfoMessageHandler = null,
            Func<OracleInfoMessageEventArgs, Task> oracleInfoMessageHandler = null,
            Func<OdbcInfoMessageEventArgs, Task> odbcInfoMessageHandler = null)
        {
            SourceSystemType = sourceType;
            SourceConnectionString = sourceConnectionString;
            SourceSqlScript = sqlScriptWithVariables;
            TargetSystemType = targetType;
            TargetConnectionCredentials = targetConnectionCredentials;
            TargetConnectionString = targetConnectionString;
            TargetTableName = targetTable;
            Options = bulkCopyOptions;
            CustomColumns = customColumns;
            SqlInfoMessageHandler = sqlInfoMessageHandler;
            OracleInfoMessageHandler = oracleInfoMessageHandler;
            OdbcInfoMessageHandler = odbcInfoMessageHandler;
        }

        public string SourceSystemType { get; }
        public string SourceConnectionString { get; }
        public string SourceSqlScript { get; }
        public string TargetSystemType { get; }
        public ConnectionCredentials TargetConnectionCredentials { get; }
        public string TargetConnectionString { get; }
        public string TargetTableName { get; }
        public CustomColumns CustomColumns { get; }
        public BulkCopyOptions Options { get; }
        /// <summary>
        /// Each handler takes one provider's info message event args and returns a Task, so the
        /// caller can await it.
        /// </summary>
        public Func<SqlInfoMessageEventArgs, Task> SqlInfoMessageHandler { get; }
        public Func<OracleInfoMessageEventArgs, Task> OracleInfoMessageHandler { get; }
        public Func<OdbcInfoMessageEventArgs, Task> OdbcInfoMessageHandler { get; }
    }
}
