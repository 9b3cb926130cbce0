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
        public BulkCopyModel(
            string sourceSystemType,
            string sourceConnectionString,
            string sourceSqlScript,
            string targetSystemType,
            string targetTableName,
            ConnectionCredentials targetConnectionCredentials = null,
            string targetConnectionString = null,
            BulkCopyOptions options = null,
            CustomColumns customColumns = null,
            Func<SqlInfoMessageEventArgs, Task> sqlInfoMessageHandler = null,
            Func<OracleInfoMessageEventArgs, Task> oracleInfoMessageHandler = null,
            Func<OdbcInfoMessageEventArgs, Task> odbcInfoMessageHandler = null)
        {
            SourceSystemType = sourceSystemType;
            SourceConnectionString = sourceConnectionString;
            SourceSqlScript = sourceSqlScript;
            TargetSystemType = targetSystemType;
            TargetConnectionCredentials = targetConnectionCredentials;
            TargetConnectionString = targetConnectionString;
            TargetTableName = targetTableName;
            Options = options;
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
        public Func<SqlInfoMessageEventArgs, Task> SqlInfoMessageHandler { get; }
        public Func<OracleInfoMessageEventArgs, Task> OracleInfoMessageHandler { get; }
        public Func<OdbcInfoMessageEventArgs, Task> OdbcInfoMessageHandler { get; }
    }
}
