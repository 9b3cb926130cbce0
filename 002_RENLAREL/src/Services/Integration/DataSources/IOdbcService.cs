/*
 * Declares ODBC helpers. These list user and system DSNs as string dictionaries, stream test-query
 * rows, run non-query statements and generate a CREATE TABLE statement from a sample row. Transfer
 * happens in two stages: GetDBDataReader yields a connection and a reader, and ExecuteDataTransfer
 * takes that reader. The connection is returned alongside the reader because an ADO.NET reader
 * needs its connection open while rows are read.
 */
using RENLAREL.Models;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Odbc;

namespace RENLAREL.Services.Integration.DataSources
{
    public interface IOdbcService
    {
        IDictionary<string, string> GetListOfUserDNS();

        IDictionary<string, string> GetListOfSystemDNS();

        IAsyncEnumerable<IDictionary<string, object>> TestODBCSqlQuery(string sourceConnectionString, TestSqlQueryModel model);

        Task ExecuteNonQueryAsync(string connectionString, string operation, int commandTimeout, CancellationToken cancellationToken = default);

        /// <summary>
        /// Set-only property through which the caller supplies an async callback for ODBC info
        /// messages.
        /// </summary>
        Func<OdbcInfoMessageEventArgs, Task> OdbcInfoMessageHandler { set; }

        string GenerateCreateTableStatement(IDictionary<string, object> resultRecordSet, string targetTableName);

        Task<(DbConnection dbConnection, DbDataReader dbDataReader)> GetDBDataReader(BulkCopyModel bulkCopyModel, CancellationToken cancellationToken);

        Task<int> ExecuteDataTransfer(BulkCopyModel model, DbDataReader dataReader, CancellationToken cancellationToken);
    }
}
