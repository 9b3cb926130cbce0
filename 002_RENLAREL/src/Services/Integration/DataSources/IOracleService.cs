/*
 * Mirrors the ODBC service for Oracle with streaming test-query rows, non-query execution and
 * CREATE TABLE generation from a sample row. Copying is reader-based: GetDBDataReader supplies the
 * connection and reader, and the reader is then passed to ExecuteBulkCopy.
 */
using RENLAREL.Models;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Odbc;

namespace RENLAREL.Services.Integration.DataSources
{
    public interface IOracleService
    {
        IAsyncEnumerable<IDictionary<string, object>> TestOracleSqlQuery(string sourceConnectionString, TestSqlQueryModel model);

        Task ExecuteNonQueryAsync(string connectionString, string operation, int commandTimeout, CancellationToken cancellationToken = default);

        /// <summary>
        /// Set-only hook that receives Oracle info messages as an async callback.
        /// </summary>
        Func<Oracle.ManagedDataAccess.Client.OracleInfoMessageEventArgs, Task> OracleInfoMessageHandler { set; }

        string GenerateCreateTableStatement(IDictionary<string, object> resultRecordSet, string targetTableName);

        Task<(DbConnection dbConnection, DbDataReader dbDataReader)> GetDBDataReader(BulkCopyModel bulkCopyModel, CancellationToken cancellationToken);

        Task<int> ExecuteBulkCopy(BulkCopyModel bulkCopyModel, DbDataReader dbDataReader, CancellationToken cancellationToken);
    }
}
