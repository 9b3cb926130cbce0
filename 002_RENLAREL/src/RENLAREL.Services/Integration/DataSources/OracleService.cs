/*
 * Reads data from Oracle and loads it into Oracle tables. TestOracleSqlQuery streams up to a row
 * limit of query results as dynamic dictionaries, and GenerateCreateTableStatement builds table
 * DDL from one sample record. A bulk copy is two calls: GetDBDataReader opens the source and
 * returns a live connection and reader without disposing them, then ExecuteBulkCopy writes that
 * reader into the target table. ExecuteBulkCopy maps columns by name and reports rows added as a
 * before/after count difference. The OracleInfoMessageHandler property is shared state that serves
 * as a fallback handler for every bulk copy this instance starts.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Dynamic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Oracle.ManagedDataAccess.Client;
using RENLAREL.Constants;
using RENLAREL.Exceptions;
using RENLAREL.Models;

namespace RENLAREL.Services.Integration.DataSources;

public class OracleService : IOracleService
{
    /// <summary>
    /// Fallback callback for server info messages, used by GetDBDataReader only when the bulk copy
    /// model supplies no handler of its own.
    /// </summary>
    public Func<OracleInfoMessageEventArgs, Task> OracleInfoMessageHandler { get; set; }

    public async IAsyncEnumerable<IDictionary<string, object>> TestOracleSqlQuery(string sourceConnectionString, TestSqlQueryModel model)
    {
        // Rows are produced lazily, so this connection stays open until the caller finishes or
        // disposes the enumeration.
        await using OracleConnection connection = new(sourceConnectionString);
        await connection.OpenAsync();

        OracleCommand command = new(model.SqlQuery, connection)
        {
            CommandTimeout = model.CommandTimeout
        };

        await using OracleDataReader reader = command.ExecuteReader();
        using RENLARELDataReader customReader = new RENLARELDataReader(reader, customColumns: model.CustomColumns);
        int rowCount = 0;

        // The prefix increment tests the limit before Read, so with TopRows = 3 at most three rows
        // are read and the reader is never advanced a fourth time; a TopRows of 0 or less yields
        // nothing.
        while (++rowCount <= model.TopRows && customReader.Read())
        {
            // ExpandoObject gives a dictionary that callers can also use dynamically; Add throws
            // if two columns end up with the same name.
            IDictionary<string, object> result = new ExpandoObject();

            for (int i = 0; i < customReader.FieldCount; i++)
            {
                string columnName = customReader.GetName(i);

                if (string.IsNullOrEmpty(columnName))
                {
                    // Unnamed columns get 1-based positional names, e.g. an unnamed third column
                    // becomes Column3.
                    columnName = "Column" + (i + 1);
                }

                result.Add(columnName, customReader[i]);
            }

            yield return result;
        }
    }

    public async Task ExecuteNonQueryAsync(string connectionString, string operation, int commandTimeout, CancellationToken cancellationToken = default)
    {
        await using OracleConnection connection = new OracleConnection(connectionString);
        await connection.OpenAsync(cancellationToken);

        await using OracleCommand command = new OracleCommand(operation, connection);
        command.CommandTimeout = commandTimeout;
        // Only execution is wrapped: a failure while opening the connection escapes unwrapped,
        // while a statement failure is logged and rethrown as RenlarelException with the statement
        // text in its message.
        try
        {
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            string errorMessage = "Error when executing the statement " + operation + " on Oracle:";
            Serilog.Log.Error(ex, errorMessage);
            throw new RenlarelException(errorMessage, ex);
        }
    }

    /// <summary>
    /// Column types come from the runtime type of each value in the single sample record, so a null
    /// value there fails on GetType.
    /// </summary>
    public string GenerateCreateTableStatement(IDictionary<string, object> resultRecordSet, string targetTableName)
    {
        if (resultRecordSet == null || !resultRecordSet.Any())
        {
            throw new RenlarelException("Record set to define the table must not be null or empty");
        }

        StringBuilder script = new StringBuilder();
        // For example, "hr.orders" gives the constraint name "pk_hr_orders".
        string primaryKeyName = "pk_" + targetTableName.Replace(".", "_");

        script.Append($"CREATE TABLE {targetTableName}\n(");

        // The identity RowKey column is prepended only when the record lacks it; if the record has
        // RowKey, it is typed from its value like any other column, and the primary key always
        // references RowKey.
        if (!resultRecordSet.ContainsKey(PermanentColumns.RowKey))
        {
            script.Append(GeneratePermanentColumns());
        }

        foreach (KeyValuePair<string, object> record in resultRecordSet)
        {
            // Every column line ends with a comma because the constraint line that follows closes
            // the list.
            _ = script.Append($"\n\t{record.Key} {MapDotNetTypeToDatabaseType(record.Value.GetType().ToString())} NULL,");
        }

        _ = script.Append($"\n\tCONSTRAINT {primaryKeyName} PRIMARY KEY (RowKey)\n);");

        return script.ToString();
    }

    public async Task<(DbConnection dbConnection, DbDataReader dbDataReader)> GetDBDataReader(BulkCopyModel bulkCopyModel, CancellationToken cancellationToken)
    {
        OracleTransaction transaction = null;
        OracleConnection sourceConnection = null;
        try
        {
            // Default options set only the timeout; other settings keep their defaults.
            BulkCopyOptions options = bulkCopyModel.Options ?? new() { Timeout = Constants.ClusterConnector.CommandTimeoutInSeconds };

            sourceConnection = new OracleConnection(bulkCopyModel.SourceConnectionString);

            if (bulkCopyModel.OracleInfoMessageHandler != null ||
                OracleInfoMessageHandler != null)
            {
                // The model's handler takes precedence over the instance-wide property.
                var messageHandler = bulkCopyModel.OracleInfoMessageHandler ?? OracleInfoMessageHandler;

                sourceConnection.InfoMessage += async (object sender, OracleInfoMessageEventArgs e) =>
                {
                    await messageHandler(e);
                };
            }

            if (sourceConnection.State == ConnectionState.Closed)
            {
                await sourceConnection.OpenAsync(cancellationToken);
            }

            // The script runs twice: once inside this transaction, which is then rolled back to
            // undo its changes, and again to produce the returned reader.
            transaction = sourceConnection.BeginTransaction();

            OracleCommand command = new OracleCommand(bulkCopyModel.SourceSqlScript, sourceConnection)
            {
                CommandTimeout = options.Timeout,
                Transaction = transaction
            };

            // Execute the command to perform the current SQL operations
            await command.ExecuteScalarAsync(cancellationToken);

            // Rollback all changes to the database
            await transaction.RollbackAsync(cancellationToken);

            var dataReader = await command.ExecuteReaderAsync(cancellationToken);

            return (sourceConnection, dataReader);
        }
        catch (Exception ex)
        {
            // Rollback is attempted if a transaction was begun; the connection is disposed in
            // finally even if that rollback throws, and the original exception is rethrown with
            // its stack intact.
            Serilog.Log.Error(ex, "Error when creating the data reader for the Oracle data source: ");

            try
            {
                if (transaction != null)
                {
                    await transaction.RollbackAsync(cancellationToken);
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

    public async Task<int> ExecuteBulkCopy(BulkCopyModel bulkCopyModel, DbDataReader dataReader, CancellationToken cancellationToken)
    {
        try
        {
            // Returns rows added to the target, measured as a count difference: 1000 rows before
            // and 1500 after returns 500, and rows inserted by anyone else meanwhile are counted
            // too.
            var options = bulkCopyModel.Options ?? new() { Timeout = Constants.ClusterConnector.CommandTimeoutInSeconds };

            using RENLARELDataReader renlarelDataReader = new RENLARELDataReader(dataReader, customColumns: bulkCopyModel.CustomColumns);

            // Names are taken from the wrapper, so custom columns it adds are mapped as well.
            var sourceColumnNames = Enumerable.Range(0, renlarelDataReader.FieldCount).Select(renlarelDataReader.GetName).ToList();

            await using OracleConnection targetConnection = new OracleConnection(bulkCopyModel.TargetConnectionString);

            await targetConnection.OpenAsync(cancellationToken);

            // GetRowCount returns 0 instead of throwing, so a failed count skews the returned
            // difference rather than stopping the copy.
            var rowCountStart = await GetRowCount(bulkCopyModel.TargetTableName, targetConnection);

            var targetColumnNames = await GetTargetColumnNames(targetConnection, bulkCopyModel.TargetTableName);

            // A leading RowKey column is left unmapped so the database generates it; index 0
            // exists because GetTargetColumnNames throws on an empty list.
            if (targetColumnNames[0].ToUpper().Equals("ROWKEY"))
            {
                targetColumnNames.RemoveAt(0);
            }

            using OracleBulkCopy bulkCopy = new OracleBulkCopy(
                targetConnection,
                OracleBulkCopyOptions.Default
                );

            bulkCopy.BatchSize = options.BatchSize;
            bulkCopy.BulkCopyTimeout = options.Timeout;
            // Cancellation is honoured only at rows-copied notifications, by setting Abort.
            bulkCopy.OracleRowsCopied += (_, eventArgs) =>
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    eventArgs.Abort = true;
                }
            };

            // "hr.orders" sets schema hr and table orders; a name with more dots uses only its
            // first two parts.
            if (bulkCopyModel.TargetTableName.Contains('.'))
            {
                var parts = bulkCopyModel.TargetTableName.Split('.');
                if (parts.Length > 1)
                {
                    bulkCopy.DestinationSchemaName = parts[0];
                    bulkCopy.DestinationTableName = parts[1];
                }
            }
            else
            {
                bulkCopy.DestinationTableName = bulkCopyModel.TargetTableName;
            }

            // Matching ignores case and maps to the target's own spelling; source columns without
            // a match are simply not copied.
            foreach (var columnName in sourceColumnNames)
            {
                var matchedDestinationColumn = targetColumnNames.FirstOrDefault(
                    destinationColumnName => destinationColumnName.Equals(columnName, StringComparison.OrdinalIgnoreCase));

                if (!string.IsNullOrEmpty(matchedDestinationColumn))
                {
                    bulkCopy.ColumnMappings.Add(new OracleBulkCopyColumnMapping(columnName, matchedDestinationColumn));
                }
            }

            // Each result set of the reader is written in turn until the wrapper reports no rows.
            while (renlarelDataReader.HasRows())
            {
                bulkCopy.WriteToServer(renlarelDataReader);

                await renlarelDataReader.NextResultAsync(cancellationToken);
            }

            var rowCountEnd = await GetRowCount(bulkCopyModel.TargetTableName, targetConnection);

            return rowCountEnd - rowCountStart;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error when bulk copying data to the Oracle database {TargetClusterName}: ", bulkCopyModel.TargetTableName);
            // Every failure, including a missing target table, is logged and wrapped with the
            // target table name.
            throw new RenlarelException("Error when bulk copying data to the Oracle database " + bulkCopyModel.TargetTableName, ex);
        }
    }

    private async Task<int> GetRowCount(string tableName, OracleConnection oracleConnection)
    {
        int rowCount = 0;

        try
        {
            // The name is checked by DBMS_ASSERT.QUALIFIED_SQL_NAME before being concatenated into
            // the query text; an invalid name raises an error that ends up in the catch and yields
            // 0.
            string qualifiedTableName = await AssertQualifiedSqlName(tableName, oracleConnection);
            string queryString = "SELECT COUNT(*) FROM " + qualifiedTableName;

            OracleCommand tableRowsCountCommand = new OracleCommand(queryString, oracleConnection);
            await using DbDataReader reader = await tableRowsCountCommand.ExecuteReaderAsync();

            while (reader.Read())
            {
                // COUNT(*) returns one row, so the loop adds a single value.
                rowCount += Convert.ToInt32(reader[0]);
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error when trying to determine the number of inserted rows in the Oracle database table {TableName}: ", tableName);
        }

        return rowCount;
    }

    private static async Task<string> AssertQualifiedSqlName(string name, OracleConnection oracleConnection)
    {
        // The name is bound as a parameter, so it is passed as data rather than as SQL text.
        await using OracleCommand assertCommand = new OracleCommand("SELECT DBMS_ASSERT.QUALIFIED_SQL_NAME(:objectName) FROM DUAL", oracleConnection);
        assertCommand.Parameters.Add(new OracleParameter("objectName", name));
        return Convert.ToString(await assertCommand.ExecuteScalarAsync());
    }

    private async Task<List<string>> GetTargetColumnNames(OracleConnection targetConnection, string targetTableName)
    {
        List<string> columnNameList = new List<string>();
        string ownerName = null;

        // An unqualified name is looked up among the current user's tables in USER_TAB_COLUMNS;
        // "owner.table" is looked up in ALL_TAB_COLUMNS filtered by owner.
        if (targetTableName.Split('.').Length > 1)
        {
            ownerName = targetTableName.Split('.')[0];
            targetTableName = targetTableName.Split('.')[1];
        }

        string queryString = ownerName == null
            ? "SELECT column_name FROM USER_TAB_COLUMNS WHERE table_name = :tableName"
            : "SELECT column_name FROM ALL_TAB_COLUMNS WHERE owner = :ownerName AND table_name = :tableName";

        try
        {
            OracleCommand getTargetTableColumns = new OracleCommand(queryString, targetConnection);
            if (ownerName != null)
            {
                // Values are upper-cased because the data dictionary stores unquoted identifiers
                // in upper case, so quoted mixed-case names will not be found.
                getTargetTableColumns.Parameters.Add(new OracleParameter("ownerName", ownerName.ToUpper()));
            }
            getTargetTableColumns.Parameters.Add(new OracleParameter("tableName", targetTableName.ToUpper()));

            await using DbDataReader reader = await getTargetTableColumns.ExecuteReaderAsync();

            while (await reader.ReadAsync())
            {
                columnNameList.Add(reader[0].ToString());
            }

            // No columns means the table is missing or not visible; the exception is logged below
            // and rethrown to stop the copy.
            if (columnNameList.Count == 0)
            {
                throw new RenlarelException("Target columns could not be retrieved from Oracle database. Bulk copy cancelled.");
            }

            return columnNameList;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error when retrieving target columns from Oracle database {TargetDatabase} :", targetTableName);
            throw;
        }
    }

    private string GeneratePermanentColumns()
    {
        // BY DEFAULT lets an explicit RowKey value be inserted, while an omitted one is generated.
        return $"\n\t{PermanentColumns.RowKey} NUMBER GENERATED BY DEFAULT AS IDENTITY,";
    }

    private string MapDotNetTypeToDatabaseType(string dotnetType)
    {
        // Only Int32 and DateTime get specific types; every other type, including Int64, Decimal
        // and Boolean, becomes VARCHAR2(255 CHAR).
        return dotnetType switch
        {
            "System.Int32" => "NUMBER",
            "System.DateTime" => "DATE",
            _ => "VARCHAR2(255 CHAR)",
        };
    }
}
