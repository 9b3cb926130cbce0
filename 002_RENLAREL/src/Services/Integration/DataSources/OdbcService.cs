using RENLAREL.Exceptions;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Data.SqlTypes;
using System.Dynamic;
using System.Text;
using Microsoft.Win32;
using RENLAREL.Constants;
using RENLAREL.Extensions;
using RENLAREL.Models;
using Serilog;

namespace RENLAREL.Services.Integration.DataSources;

public class OdbcService : IOdbcService
{
    private readonly string _DSNLocation = @"SOFTWARE\ODBC\Odbc.ini\ODBC Data Sources";

    /// <summary>
    /// An action to be executed when ODBC client receives 'in-band' non-exception messages from data sources.
    /// It is mandatory to provide if a message from the data source is expected.
    /// </summary>
    public Func<OdbcInfoMessageEventArgs, Task>? OdbcInfoMessageHandler { get; set; }

    /// <summary>
    ///   Get the list of data source names configured for the current user.
    /// </summary>
    /// <returns>
    ///   An <see langword="IDictionary"/> of data source names (DSNs). The key property is the name
    ///   of the data source.  The value property is the name of the ODBC driver.
    /// </returns>
    public IDictionary<string, string>? GetListOfUserDNS()
    {
        // On non-Windows platforms there is no registry, so null is returned instead of an empty
        // dictionary.
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }
        return GetListOfDSN(RegistryHive.CurrentUser);
    }

    /// <summary>
    ///  Get the list of data source names configured for the system.
    /// </summary>
    /// <returns>
    ///   An <see langword="IDictionary"/> of data source names (DSNs). The key property is the name
    ///   of the data source.  The value property is the name of the ODBC driver.
    /// </returns>
    public IDictionary<string, string>? GetListOfSystemDNS()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }
        return GetListOfDSN(RegistryHive.LocalMachine);
    }

    /// <summary>
    ///  Get the first rows of a SQL query that is executed on the source database for test purposes
    /// </summary>
    /// <param name="sourceConnectionString">the source connection string</param>
    /// <param name="model">the test query model</param>
    /// <returns></returns>
    public async IAsyncEnumerable<IDictionary<string, object>> TestODBCSqlQuery(string sourceConnectionString, TestSqlQueryModel model)
    {
        OdbcConnection? sourceConnection = null;
        DbDataReader? odbcDataReader = null;
        try
        {
            sourceConnection = new OdbcConnection(sourceConnectionString);

            await sourceConnection.OpenAsync();

            OdbcCommand command = new OdbcCommand(model.SqlQuery, sourceConnection);
            command.CommandTimeout = model.CommandTimeout;

            odbcDataReader = await command.ExecuteReaderAsync();
            using var consumer = new RENLARELDataReader(odbcDataReader, customColumns: model.CustomColumns);

            // Stops after TopRows rows or at the end of the reader, whichever comes first. A
            // TopRows of zero or less yields no rows.
            for (var i = 0; i < model.TopRows && consumer.Read(); i++)
            {
                IDictionary<string, object> expando = new ExpandoObject();
                for (int j=0; j < consumer.FieldCount; j ++)
                {
                    var fieldName = consumer.GetName(j);
                    // Unnamed columns get a 1-based name, e.g. the third column becomes "Column3".
                    // A repeated column name makes the Add on the dictionary throw.
                    fieldName = string.IsNullOrEmpty(fieldName) ? "Column" + (j+1) : fieldName;
                    expando.Add(fieldName, consumer[j]);
                }
                yield return expando;
            }
        }
        finally
        {
            // Runs when enumeration finishes, fails, or is stopped early by the consumer. The
            // reader is disposed before the connection it depends on.
            if (odbcDataReader != null)
            {
                await odbcDataReader.DisposeAsync();
            }
            if (sourceConnection != null)
            {
                await sourceConnection.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Execute the provided statement on the provided ODBC database
    /// </summary>
    /// <param name="connectionString"></param>
    /// <param name="operation"></param>
    /// <param name="commandTimeout"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task ExecuteNonQueryAsync(string connectionString, string operation, int commandTimeout, CancellationToken cancellationToken = default)
    {
        // The connection and command are disposed on every path, including when the statement
        // fails.
        await using var connection = new OdbcConnection(connectionString);
        await connection.OpenAsync(cancellationToken);
        await using OdbcCommand command = new OdbcCommand(operation, connection);
        command.CommandTimeout = commandTimeout;
        try
        {
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            // The failing statement is logged with the exception before it is rethrown to the
            // caller.
            Log.Error(ex, "Error when executing the statement {Operation} over ODBC:", operation);
            throw;
        }
    }

    /// <summary>
    /// Generate the table structure to copy data from the source based on the provided result recordset
    /// </summary>
    /// <param name="resultRecordSet"></param>
    /// <param name="targetTableName"></param>
    /// <returns></returns>
    /// <exception cref="RenlarelException"></exception>
    public string GenerateCreateTableStatement(IDictionary<string, object> resultRecordSet, string targetTableName)
    {
        if (resultRecordSet == null || !resultRecordSet.Any())
            throw new RenlarelException("Record set to define the table must not be null or empty");

        var stringBuilder = new StringBuilder();
        // Dots become underscores, e.g. "dbo.Orders" gives "pk_dbo_Orders".
        var primaryKey = "pk_" + targetTableName.Replace(".", "_");

        stringBuilder.Append($"CREATE TABLE {targetTableName}\n(\n");

        // A RowKey identity column is added only when the record set has none, because the
        // clustered primary key is always declared on RowKey.
        if (!resultRecordSet.ContainsKey("RowKey"))
        {
            stringBuilder.Append("\n\t[RowKey] [INT] IDENTITY(1,1) NOT NULL,");
        }

        foreach (var record in resultRecordSet)
        {
            // RowKey is the primary key column, so it is declared NOT NULL; every other column is
            // nullable.
            var nullability = record.Key == "RowKey" ? "NOT NULL" : "NULL";
            // The column type comes from the runtime type of each value, so every value in the
            // record set must be non-null.
            stringBuilder.Append($"\n\t[{record.Key}] {MapDotNetTypeToDatabaseType(record.Value.GetType().ToString())} {nullability},");
        }

        // The comma left after the last column is absorbed by this constraint clause.
        stringBuilder.Append($"\n\tCONSTRAINT [{primaryKey}] PRIMARY KEY CLUSTERED ([RowKey])\n);");

        return stringBuilder.ToString();
    }

    /// <summary>
    /// Retrieve a data reader that contains all results of executing the provided SQL script on the provided ODBC database instance
    /// </summary>
    /// <param name="bulkCopyModel"></param>
    /// <param name="cancellationToken"></param>
    /// <returns>A tuple containing open db connection and data reader</returns>
    /// <exception cref="Exception"></exception>
    public async Task<(DbConnection dbConnection, DbDataReader dbDataReader)> GetDBDataReader(BulkCopyModel bulkCopyModel, CancellationToken cancellationToken)
    {
        OdbcTransaction? transaction = null;
        OdbcConnection? sourceConnection = null;

        try
        {
            // Without options from the model, the timeout falls back to the cluster connector
            // constant.
            var options = bulkCopyModel.Options ?? new BulkCopyOptions() { Timeout = Constants.ClusterConnector.CommandTimeoutInSeconds };

            sourceConnection = new OdbcConnection(bulkCopyModel.SourceConnectionString);

            // A handler set on the model takes precedence over the one set on this service.
            Func<OdbcInfoMessageEventArgs, Task>? messageHandler = bulkCopyModel.OdbcInfoMessageHandler ?? OdbcInfoMessageHandler;

            if (messageHandler != null)
            {
                sourceConnection.InfoMessage += async (object sender, OdbcInfoMessageEventArgs e) =>
                {
                    await messageHandler(e);
                };
            }

            if(sourceConnection.State == ConnectionState.Closed) {
                await sourceConnection.OpenAsync(cancellationToken);
            }

            // The first run happens inside a transaction that is rolled back, so changes made by
            // that run are undone before the same command runs again for the reader.
            transaction = sourceConnection.BeginTransaction();
            OdbcCommand command = new OdbcCommand(bulkCopyModel.SourceSqlScript, sourceConnection)
            {
                // Configure timeout
                CommandTimeout = options.Timeout,
                Transaction = transaction
            };
            // Run the command to ensure the procedure exists before copying the data
            await command.ExecuteScalarAsync(cancellationToken);
            await transaction.RollbackAsync(cancellationToken);

            // Execute the source query/stored procedure
            var sourceReader = await command.ExecuteReaderAsync(cancellationToken);

            // On success the connection stays open and is not disposed here. The caller owns both
            // the connection and the reader and must dispose them.
            return new(sourceConnection, sourceReader);

        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error when creating the data reader for the ODBC data source: ");

            // The connection is disposed in the finally block, so it is released even if the
            // rollback throws. The original exception is then rethrown.
            try
            {
                if (transaction != null)
                    await transaction.RollbackAsync(cancellationToken);
            }
            finally
            {
                if (sourceConnection != null)
                    await sourceConnection.DisposeAsync();
            }

            throw;
        }
    }

    /// <summary>
    /// Copy table data to the provided ODBC database instance using the provided model
    /// </summary>
    /// <param name="model">the model that describes the source/target connection strings, the source query</param>
    /// <param name="dataReader">the source data reader</param>
    /// <param name="cancellationToken"></param>
    /// <returns>the number of the successfully copied rows</returns>
    /// <exception cref="RenlarelException"></exception>
    public async Task<int> ExecuteDataTransfer(BulkCopyModel model, DbDataReader dataReader, CancellationToken cancellationToken)
    {
        try
        {
            var rowCount = 0;
            await using var targetConnection = new OdbcConnection(model.TargetConnectionString);
            await targetConnection.OpenAsync(cancellationToken);

            // The target's column order defines the INSERT column list. After RowKey is removed,
            // the source fields must match it in count and order.
            var targetColumnNames = await GetTargetColumnNames(targetConnection, model.TargetTableName);
            // if the target schema contains row key column, for which the values will be generated, remove it
            if (targetColumnNames[0].Equals("RowKey"))
            {
                targetColumnNames.RemoveAt(0);
            }

            var insertStatement = $"INSERT INTO {model.TargetTableName}({string.Join(",", targetColumnNames)}) VALUES ";
            var numberOfInsertedRows = 0;
            List<OdbcParameter> parameters = new List<OdbcParameter>();
            var command = new OdbcCommand();
            using var renlarelDataReader = new RENLARELDataReader(dataReader, customColumns: model.CustomColumns);
            while (await renlarelDataReader.ReadAsync(cancellationToken))
            {
                insertStatement += "(";
                // Repeats "?," FieldCount - 1 times and closes with "?), ", so a three-field row
                // appends "(?,?,?), ". A reader with zero fields gives a count of -1, which
                // StringBuilder.Insert rejects with an exception.
                insertStatement += new StringBuilder().Insert(0, "?,", renlarelDataReader.FieldCount - 1);
                insertStatement += "?), ";

                for (int cnt = 0; cnt < renlarelDataReader.FieldCount; cnt++)
                {
                    // The placeholders are positional "?" markers, so parameters must be added in
                    // the same row and column order as the placeholders were written.
                    var param = new OdbcParameter($"Param{cnt}{numberOfInsertedRows}", renlarelDataReader[cnt]);

                    if (renlarelDataReader[cnt] is DateTime)
                    {
                        param.Scale = 4;
                    }

                    parameters.Add(param);
                }

                numberOfInsertedRows++;
                // Rows are sent in batches of 50, so each statement carries 50 row groups. With 10
                // fields per row that is 500 bound parameters in one INSERT.
                if (numberOfInsertedRows == 50)
                {
                    await ExecuteInsertStatement(command, targetConnection, parameters, insertStatement, model.TargetTableName, cancellationToken);

                    rowCount += numberOfInsertedRows;
                    numberOfInsertedRows = 0;
                    parameters = new List<OdbcParameter>();
                    command.Parameters.Clear();
                    insertStatement = $"INSERT INTO {model.TargetTableName}({string.Join(",", targetColumnNames)}) VALUES ";
                }
            }
            // check if there are remaining rows to be bulk copied
            if (numberOfInsertedRows > 0)
            {
                await ExecuteInsertStatement(command, targetConnection, parameters, insertStatement, model.TargetTableName, cancellationToken);
                rowCount += numberOfInsertedRows;
            }
            
            return rowCount;
        }
        catch (Exception e)
        {
            Log.Error(e, "Error when copying data to the ODBC database {TargetTableName}: ", model.TargetTableName);
            throw;
        }
    }

    private async Task ExecuteInsertStatement(OdbcCommand command, OdbcConnection targetConnection, List<OdbcParameter> parameters, string insertStatement, string targetTableName, CancellationToken cancellationToken)
    {
        // Drops the trailing ", " left by the last row group before adding the terminator, e.g.
        // "VALUES (?,?), (?,?), " becomes "VALUES (?,?), (?,?);".
        insertStatement = insertStatement.Remove(insertStatement.Length - 2);
        insertStatement += ";";

        try
        {
            command.CommandText = insertStatement;
            command.Connection = targetConnection;
            command.Parameters.AddRange(parameters.ToArray());
            await command.PrepareAsync(cancellationToken);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        catch (Exception e)
        {
            Log.Error(e, "Error when executing insert statement for ODBC database table {TableName}: {InsertStatement}", targetTableName, insertStatement);
            throw;
        }
    }

    private async Task<List<string>> GetTargetColumnNames(OdbcConnection targetConnection, string targetTableName)
    {
        var columnNameList = new List<string>();

        // TOP 0 together with WHERE 1 = 2 returns no rows; only the result schema is read.
        var targetSchemaReaderQuery = $"SELECT TOP 0 {targetTableName}.* FROM {targetTableName} WHERE 1 = 2;";
        var targetSchemaReaderCommand = new OdbcCommand(targetSchemaReaderQuery, targetConnection);
        await using var reader = await targetSchemaReaderCommand.ExecuteReaderAsync();
        await reader.ReadAsync();

        var schema = await reader.GetSchemaTableAsync();
        if (schema == null)
            throw new RenlarelException("Could not read schema from ODBC target table " + targetTableName);

        foreach (DataRow row in schema.Rows)
        {
            columnNameList.Add(row["ColumnName"].ToString());
        }

        return columnNameList;
    }

    private IDictionary<string, string>? GetListOfDSN(RegistryHive registryHive)
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }
        // the DSN information are stored on different places in the registry depending on bitness of the driver configured and the operating system
        var registryView = Environment.Is64BitOperatingSystem
                ? RegistryView.Registry64
                : RegistryView.Registry32;
        using RegistryKey userRoot = RegistryKey.OpenBaseKey(hKey: registryHive, view: registryView);
        return GetRegisteredDSNs(userRoot);
    }

    private IDictionary<string, string>? GetRegisteredDSNs(RegistryKey registryKey)
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        var result = new Dictionary<string, string>();

        // The path is opened one segment at a time. A missing segment returns null rather than an
        // empty dictionary.
        var dataSourcesSubKeys = _DSNLocation.Split(@"\",
            StringSplitOptions.RemoveEmptyEntries);

        var rk = registryKey;

        foreach (var key in dataSourcesSubKeys)
        {
            rk = rk.OpenSubKey(key);
            if (rk is null)
            {
                return null;
            }
        }

        var valueNames = rk.GetValueNames();
        foreach (var valueName in valueNames)
        {
            var val = rk.GetValue(valueName);
            // Registry values that read back as null are skipped. The key is the DSN name and the
            // value is its driver name.
            if (val != null)
                result.Add(valueName, val.ToString());
        }

        return result;
    }

    /// <summary>
    /// Only Int32 and DateTime have their own mapping. Every other type, including Int64 and
    /// Decimal, becomes NVARCHAR(255).
    /// </summary>
    private string MapDotNetTypeToDatabaseType(string dotnetType)
    {
        return dotnetType switch
        {
            "System.Int32" => "[INT]",
            "System.DateTime" => "[DATETIME]",
            _ => "[NVARCHAR](255)",
        };
    }
}
