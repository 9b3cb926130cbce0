/*
 * Copies the rows returned by an Oracle query into a SQL Server table with SqlBulkCopy. BulkCopy
 * uses the caller's Oracle connection or opens its own, runs the source script once inside a
 * transaction that it rolls back, and then runs the script again as a reader. Each result set is
 * streamed into the target table over a new SQL connection built from the target credentials.
 * Source columns map to target columns by case-insensitive name. The Oracle connection is disposed
 * only when this method created it.
 */
using Microsoft.Data.SqlClient;
using RENLAREL.Constants;
using RENLAREL.Models;
using RENLAREL.Models.Integration;
using RENLAREL.Models.Tables;
using Oracle.ManagedDataAccess.Client;
using Oracle.ManagedDataAccess.Types;
using Serilog;
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace RENLAREL.Services.Integration
{
    public class OracleService : IOracleService
    {
        private readonly IClusterConnector _clusterConnector;
        private readonly ISqlService _sqlService;

        /// <summary>
        /// Fallback handler for Oracle info messages, used when the model supplies none.
        /// </summary>
        public Func<string, Task> SqlInfoMessageHandler { get; set; }

        public OracleService(IClusterConnector clusterConnector, ISqlService sqlService)
        {
            _clusterConnector = clusterConnector;
            _sqlService = sqlService;
        }

        public async Task<int> BulkCopy(OracleConnection sourceConnection, BulkCopyModel model)
        {
            // Captured before sourceConnection is reassigned below, so the finally block disposes
            // only a connection created here and leaves a caller's connection open.
            bool ownsSourceConnection = sourceConnection == null;
            try
            {
                int copyedRecords = 0;
                // Without model options, the timeout comes from
                // ClusterConnector.CommandTimeoutInSeconds and BatchSize keeps the default that
                // BulkCopyOptions gives it.
                BulkCopyOptions options = model.Options ?? new BulkCopyOptions
                {
                    Timeout = ClusterConnector.CommandTimeoutInSeconds
                };

                if (sourceConnection == null)
                {
                    sourceConnection = new OracleConnection(model.SourceConnectionString);
                }

                // The model's handler takes precedence over the service-wide one. Each call adds
                // one more subscription to the connection's InfoMessage event.
                Func<string, Task> messageHandler = model.SqlInfoMessageHandler ?? this.SqlInfoMessageHandler;
                if (messageHandler != null)
                {
                    sourceConnection.InfoMessage += async (sender, e) => await messageHandler(e.Message);
                }

                if (sourceConnection.State == ConnectionState.Closed)
                {
                    await sourceConnection.OpenAsync();
                }

                // The script first runs as a scalar inside a transaction that is then rolled back,
                // so that execution's changes are undone before the same command runs again as a
                // reader.
                OracleTransaction transaction = sourceConnection.BeginTransaction();
                OracleCommand sourceCommand = new(model.SourceSqlScript, sourceConnection);
                sourceCommand.CommandTimeout = options.Timeout;
                sourceCommand.Transaction = transaction;
                await sourceCommand.ExecuteScalarAsync();
                await transaction.RollbackAsync();

                OracleDataReader reader = sourceCommand.ExecuteReader();

                try
                {
                    // Source column names in reader order, taken once and reused for the mapping
                    // on every pass.
                    var columnNames = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList();

                    // Target column metadata is fetched once before the loop, not per result set.
                    var columns = await _clusterConnector.GetTableColumnInfo(model.TargetConnectionCredentials, model.TargetTableName).ToListAsync();
                    var destinationColumns = columns.Select(column => column.Name);

                    // Each pass copies the current result set. NextResultAsync at the end of the
                    // pass advances the reader, and the loop ends once the current set has no
                    // rows.
                    while (reader.HasRows)
                    {
                        // A fresh destination connection and SqlBulkCopy are created for each
                        // result set and disposed at the end of that pass.
                        using (SqlConnection destinationConnection = await _sqlService.CreateRENLARELCustomSqlConnectionAsync(_clusterConnector.GetConnectionString(model.TargetConnectionCredentials)))
                        {
                            if (destinationConnection.State == ConnectionState.Closed)
                            {
                                await destinationConnection.OpenAsync();
                            }

                            // TableLock locks the whole target table for the copy. The null
                            // argument means no external transaction is supplied.
                            using (var bulkCopy = new SqlBulkCopy(destinationConnection, SqlBulkCopyOptions.TableLock, null))
                            {
                                bulkCopy.DestinationTableName = model.TargetTableName;
                                // Streaming pulls rows from the reader as they are sent instead of
                                // buffering the whole set first.
                                bulkCopy.EnableStreaming = true;
                                bulkCopy.BatchSize = options.BatchSize;
                                bulkCopy.BulkCopyTimeout = options.Timeout;

                                foreach (string columnName in columnNames)
                                {
                                    // Matches names case-insensitively, so a source column
                                    // CUSTOMER_ID maps to a target column Customer_Id. Source
                                    // columns with no match get no mapping and are not copied.
                                    string destinationColumnName = destinationColumns.FirstOrDefault(destinationColumn => destinationColumn.Equals(columnName, StringComparison.OrdinalIgnoreCase));

                                    if (!string.IsNullOrEmpty(destinationColumnName))
                                    {
                                        bulkCopy.ColumnMappings.Add(columnName, destinationColumnName);
                                    }
                                }

                                await bulkCopy.WriteToServerAsync(reader);

                                // RowsCopied counts only this SqlBulkCopy instance, so the counts
                                // are summed across passes: for example, 500 rows plus 200 rows
                                // returns 700.
                                copyedRecords += bulkCopy.RowsCopied;

                                await reader.NextResultAsync();
                            }
                        }
                    }

                    columnNames = null;
                    destinationColumns = null;
                }
                finally
                {
                    if (reader != null)
                    {
                        reader.Dispose();
                    }
                }

                return copyedRecords;
            }
            catch (Exception ex)
            {
                // Logs the error with the target cluster name and rethrows the original exception.
                Log.Error(ex, $"Error when retrieving data from MSSQL data source to the target database {model.TargetConnectionCredentials.ClusterName}: ");
                throw;
            }
            finally
            {
                if (ownsSourceConnection)
                {
                    sourceConnection?.Dispose();
                }
            }
        }
    }
}
