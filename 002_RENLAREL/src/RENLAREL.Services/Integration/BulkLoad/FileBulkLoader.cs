/*
 * Loads rows from delimited text, Excel and Access database files into an existing SQL Server
 * table with SqlBulkCopy. Each public loader calls GetDataTable, which reads the target's columns
 * in ordinal order into an empty DataTable. That table is both the row buffer and the name-to-name
 * column mapping for the bulk copy. Source fields are shifted past a RowKey column, deselected
 * positions are dropped, and positions beyond the file's width are filled from additional-column
 * settings. Empty or "null" text becomes DBNull. The buffer is written whenever it reaches the
 * batch size and once more at the end, and bulk copy errors get their batch row numbers rewritten
 * into file row numbers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CsvHelper;
using CsvHelper.Configuration;
using ExcelDataReader;
using Microsoft.Data.SqlClient;
using Microsoft.Identity.Client;
using Newtonsoft.Json.Linq;
using RENLAREL.Exceptions;
using RENLAREL.Models.Integration.BulkLoad;
using RENLAREL.Models.Integration.StepDetails.FileImportStepDetails;
using RENLAREL.Services.Excel;
using Serilog;

namespace RENLAREL.Services.Integration.BulkLoad;

/// <summary>
/// Holds only the three injected services. Each load opens and disposes its own connections, and
/// GetDataTable opens one more for the schema lookup.
/// </summary>
public class FileBulkLoader : IFileBulkLoader
{
    private readonly IMsSqlService _msSqlService;
    private readonly IMdbService _mdbService;
    private readonly IExcelService _excelService;
    /// <summary>
    /// Number of consecutive empty Excel rows that ends reading of the current sheet. Empty rows 1
    /// to 4 are skipped, and the fifth stops the sheet.
    /// </summary>
    private const int EmptyRowsLimit = 5;
    
    public FileBulkLoader(IMsSqlService msSqlService, IMdbService mdbService, IExcelService excelService)
    {
        _msSqlService = msSqlService;
        _mdbService = mdbService;
        _excelService = excelService;
    }
    

    /// <summary>
    /// Streams CSV records into the target table and returns the resolved destination name and the
    /// number of rows added. The header row, when flagged, and then SkipFirstRows records are read
    /// and discarded before data rows begin.
    /// </summary>
    public BulkLoadExecutionResult ExecuteBulkLoadForCsvFile(BulkLoadInformation bulkLoadInformation)
    {
        // length counts rows buffered since the last write, and transferredRows counts all rows.
        // batchCount counts successful writes and is used only to rebuild row numbers in error
        // messages.
        var length = 0;
        long transferredRows = 0;
        var batchCount = 0;
        var csvConfiguration = CreateCsvConfiguration(bulkLoadInformation);
        using var csv = new CsvReader(bulkLoadInformation.StreamReader, csvConfiguration);
        using var targetConnection = _msSqlService.CreateSqlConnection(bulkLoadInformation.TargetTableConnectionString);
        targetConnection.Open();
        // TableLock takes a bulk update lock on the destination for each write. BulkCopyTimeout is
        // in seconds, as SqlBulkCopy defines it.
        using var bulkCopy = new SqlBulkCopy(targetConnection, SqlBulkCopyOptions.TableLock, null)
        {
            BulkCopyTimeout = bulkLoadInformation.Timeout
        };
        // The DataTable's columns follow the target's ordinal order, so the name mapping below
        // covers every target column, RowKey included.
        var dataTable = GetDataTable(bulkLoadInformation.TargetTableConnectionString, bulkLoadInformation.TargetTableName, out var tableFullName);
        // Uses the schema and table name as stored on the server when the lookup found them,
        // otherwise the configured name.
        bulkCopy.DestinationTableName = tableFullName ?? bulkLoadInformation.TargetTableName;
        var columns = dataTable.Columns;
        // key is 1 when the target has a RowKey column, and source field i is then written to
        // column i + 1, less any deselected positions before it.
        var key = columns.Contains("RowKey") ? 1 : 0;
        // The thread's current culture is the target format for decimal text in
        // FormatDecimalValue, while the CSV parser itself runs with the invariant culture.
        var culture = Thread.CurrentThread.CurrentCulture;
        foreach (DataColumn dataTableColumn in columns)
        {
            var columnName = dataTableColumn.ColumnName;
            bulkCopy.ColumnMappings.Add(new SqlBulkCopyColumnMapping(columnName, columnName));
        }
        // A configured count of 0 is replaced by the field count of the first data record.
        // Positions at or past this count are filled from AdditionalColumns instead of the file.
        var numberOfColumnsInTheFile = bulkLoadInformation.SourceFileColumnCount;
        if (bulkLoadInformation.FilesHaveHeaderRow)
            csv.Read();
        // Stops early when the file has fewer records than SkipFirstRows, leaving nothing for the
        // data loop.
        for (int j = bulkLoadInformation.SkipFirstRows; j > 0 && csv.Read(); j--) {} // skip the first rows
        while (csv.Read())
        {
            if (numberOfColumnsInTheFile == 0)
                numberOfColumnsInTheFile = csv.Parser.Count;
            var newRow = dataTable.NewRow();
            var numberOfSkippedColumns = 0;
            // Walks source positions, which number the target columns without RowKey plus the
            // deselected positions. For example, 5 target columns with RowKey and 2 deselected
            // give positions 0 to 5. If DeselectedColumns is null, the bound is null, the
            // comparison is false and the loop body never runs.
            for (var i = 0; i < dataTable.Columns.Count - key + bulkLoadInformation.DeselectedColumns?.Count; i++)
            {
                // A deselected position uses up a source index but no target column, so each one
                // shifts later fields one column to the left.
                if (bulkLoadInformation.DeselectedColumns.Contains(i))
                {
                    numberOfSkippedColumns++;
                    continue;
                }

                var cellValue = "";
                // Looks up the additional column whose Index is the position minus the file width.
                // For example, width 4 at position 5 looks up Index 1.
                if (i > numberOfColumnsInTheFile - 1)
                {
                    cellValue = GetAdditionalColumnValue(i - numberOfColumnsInTheFile, bulkLoadInformation);
                }
                else
                {
                    cellValue = csv.GetField(i);
                }

                try
                {
                    // convert decimal to correct culture
                    var newIndex = i + key - numberOfSkippedColumns;

                    // Empty text and the word null in any letter case become DBNull, and continue
                    // skips the final assignment below.
                    if (HasNullOrEmptyValue(cellValue))
                    {
                        newRow[newIndex] = DBNull.Value;
                        continue;
                    }
                    
                    // Only decimal columns have their separators normalised. Text for any other
                    // column is handed to the typed DataColumn as is.
                    if (dataTable.Columns[newIndex]?.DataType == typeof(decimal))
                        cellValue = FormatDecimalValue(bulkLoadInformation, culture, cellValue);
                }
                catch (NullReferenceException e)
                {
                    Log.Error(
                        "Error when reading value from CSV or TXT file {FileName}: {E.Message}. This error usually occurs\r\n                                  when the source file and the target table have a different number of columns. Please also check if the\r\n                                  field separator and the text delimiter of the CSV file are set correctly to enable correct parsing.",
                        bulkLoadInformation.SourceFileName, e.Message);
                    throw new RenlarelException(
                        $"Error when reading value from CSV or TXT file {bulkLoadInformation.SourceFileName}. This error usually occurs\r\n                            when the source file and the target table have a different number of columns.\\nPlease also check if the\r\n                            field separator and the text delimiter of the CSV file are set correctly to enable correct parsing.");
                }

                newRow[i + key - numberOfSkippedColumns] = cellValue;
            }

            dataTable.Rows.Add(newRow);
            length++;
            transferredRows++;
            // Writes and clears the buffer once it holds CommitBatchSize rows. Clear keeps the
            // columns, so the mappings stay valid. With a size of 0 or less, every row is written
            // on its own.
            if (length >= bulkLoadInformation.CommitBatchSize)
            {
                try
                {
                    bulkCopy.WriteToServer(dataTable);
                    dataTable.Clear();
                    length = 0;
                    ++batchCount;
                }
                catch (InvalidOperationException e)
                {
                    var message = PopulateErrorMessageWithRealRowNumber(bulkLoadInformation.CommitBatchSize, batchCount,
                        bulkLoadInformation.FilesHaveHeaderRow, e.Message);
                    
                    throw new RenlarelException(message);
                }
            }
        }

        // Writes the rows left over from a partial batch. An empty file writes nothing and reports
        // 0 rows.
        if (length > 0)
        {
            try
            {
                bulkCopy.WriteToServer(dataTable);
                dataTable.Clear();
            }
            catch (InvalidOperationException e)
            {
                var message = PopulateErrorMessageWithRealRowNumber(bulkLoadInformation.CommitBatchSize, batchCount,
                    bulkLoadInformation.FilesHaveHeaderRow, e.Message);
                
                throw new RenlarelException(message);
            }
        }
        
        return new BulkLoadExecutionResult
        {
            DestinationTableName = bulkCopy.DestinationTableName,
            TransferredRows = transferredRows
        };
    }
    
    /// <summary>
    /// Format the decimal value to the currency culture.
    /// This is achieved by modifying the indicators for group separator and decimal separator.
    /// If there is no input for the both separators, use the selected culture's format.
    /// </summary>
    /// <param name="bulkLoadInformation"></param>
    /// <param name="culture"></param>
    /// <param name="value"></param>
    /// <returns></returns>
    public string FormatDecimalValue(BulkLoadInformation bulkLoadInformation, CultureInfo culture, string value)
    {
        // A configured separator takes precedence, and an empty one falls back to the passed
        // culture's number format.
        var groupSeparator = string.IsNullOrEmpty(bulkLoadInformation.GroupSeparator) ?
            culture.NumberFormat.NumberGroupSeparator : bulkLoadInformation.GroupSeparator;
        var decimalSeparator = string.IsNullOrEmpty(bulkLoadInformation.DecimalSeparator) ?
            culture.NumberFormat.NumberDecimalSeparator : bulkLoadInformation.DecimalSeparator;

        // Any other character, such as a minus sign, space or currency symbol, returns the value
        // unchanged. Each character is compared as a one-character string, so a separator longer
        // than one character never matches.
        if (!value.All(c => char.IsDigit(c) || c.ToString() == groupSeparator || c.ToString() == decimalSeparator))
            return value;

        // Example with group ',' and decimal '.', and a culture using '.' for groups and ',' for
        // decimals: '1,234.56' splits into '1,234' and '56', and the result is '1.234,56'. '1234'
        // has no decimal part, so cents become '00', giving '1234,00'.
        var parts = value.Split(decimalSeparator, StringSplitOptions.RemoveEmptyEntries);
        // With two or more decimal separators, all parts but the last are rejoined with the group
        // separator. So '1.234.56' with decimal '.' and group ',' gives integral '1,234' and cents
        // '56'.
        var integral = parts.Length > 2 ? string.Join(groupSeparator, parts.Take(parts.Length - 1)) : parts[0];
        var cents = parts.Length > 1 ? parts.Last() : "00";

        integral = integral.Replace(groupSeparator, culture.NumberFormat.CurrencyGroupSeparator);
        return integral + culture.NumberFormat.CurrencyDecimalSeparator + cents;
    }

    /// <summary>
    /// Returns the text for a column placed after the file's own fields, or null when
    /// AdditionalColumns is null or has no matching Index. Callers store that null as DBNull.
    /// </summary>
    private string GetAdditionalColumnValue(int index, BulkLoadInformation bulkLoadInformation)
    {
        var addedColumn = bulkLoadInformation.AdditionalColumns?.Find(column => column.Index == index);
        if (addedColumn == null)
        {
            return null;
        }

        string value;
        switch (addedColumn.AdditionalColumnType)
        {
            case AdditionalColumnType.Empty:
                // A definition left at type Empty stops the whole load instead of writing a blank
                // column.
                throw new RenlarelException($"Additional column type of import file {bulkLoadInformation.SourceFileName} is not selected.");
            case AdditionalColumnType.FileName:
                value = bulkLoadInformation.SourceFileName;
                break;
            case AdditionalColumnType.FilePath:
                value = bulkLoadInformation.FilePath;
                break;
            case AdditionalColumnType.FileModificationDate:
                value = bulkLoadInformation.FileModificationDate.ToString();
                break;
            case AdditionalColumnType.StaticValue:
                value = addedColumn.StaticValue;
                break;
            default:
                value = null;
                break;
        }

        return value;
    }

    /// <summary>
    /// Imports data from an Access database file (.mdb) file to target table.
    /// This method uses the MDB file and an SQL query to select all rows from the specified Access database file.
    /// It then uses these rows to populate a target table in the target database.
    /// Empty fields with differing data types, like varchar and decimal, are set to NULL.
    /// </summary>
    /// <param name="bulkLoadInformation"></param>
    /// <param name="filePath"></param>
    /// <param name="sqlCommand"></param>
    /// <returns></returns>
    public async Task<BulkLoadExecutionResult> ExecuteBulkLoadForDatevMDBFile(BulkLoadInformation bulkLoadInformation, string filePath, string sqlCommand,
        IDictionary<string, object> additionalColumns)
    {
        // The result is returned with 0 rows on any platform other than Windows, because OleDb is
        // Windows-only. Nothing is opened in that case.
        var result = new BulkLoadExecutionResult() {DestinationTableName = bulkLoadInformation.TargetTableName, TransferredRows = 0};
        
        if (!OperatingSystem.IsWindows())
        {
            return result;
        }
        
        var recordCount = 0;
        await using var targetConnection = _msSqlService.CreateSqlConnection(bulkLoadInformation.TargetTableConnectionString);
        await targetConnection.OpenAsync();
        using var bulkCopy = new SqlBulkCopy(targetConnection, SqlBulkCopyOptions.TableLock, null)
        {
            BulkCopyTimeout = bulkLoadInformation.Timeout
        };
        var dataTable = GetDataTable(bulkLoadInformation.TargetTableConnectionString, bulkLoadInformation.TargetTableName, out var tableFullName);
        bulkCopy.DestinationTableName = tableFullName ?? bulkLoadInformation.TargetTableName;
        var columns = dataTable.Columns;
        // Columns before skipIndex are never written from the source. Additional values start
        // right after RowKey.
        var skipIndex = columns.Contains("RowKey") ? 1 : 0;
        foreach (DataColumn dataTableColumn in columns)
        {
            var columnName = dataTableColumn.ColumnName;
            bulkCopy.ColumnMappings.Add(new SqlBulkCopyColumnMapping(columnName, columnName));
        }
        
        // If reading the password fails, the error is logged and the connection is tried without a
        // password.
        string mdbPassword = null;
        try
        {
            mdbPassword = _mdbService.ReadMdbPassword(filePath);
        }
        catch (Exception e)
        {
            Log.Error(e, "Error when retrieving password from .mdb file.");
        }

        var connectionString = $"Provider=Microsoft.ACE.OLEDB.12.0;Data Source={filePath};";
        if (!string.IsNullOrEmpty(mdbPassword))
            connectionString += $";Jet OLEDB:Database Password={mdbPassword}";

        await using var connection = new OleDbConnection(connectionString);
        try
        {
            await connection.OpenAsync();
        }
        catch (Exception e)
        {
            if (connection != null && connection.State == ConnectionState.Open)
                await connection.CloseAsync();
            var additionalMessage =
                "\nPlease make sure that the Microsoft Access Database Engine (64bit) is installed. You can download it at https://www.microsoft.com/en-US/download/details.aspx?id=54920";
            Log.Error(e.Message + additionalMessage);
            // Open failures are logged and rethrown with a hint to install the 64-bit Access
            // database engine.
            throw new RenlarelException(e.Message + additionalMessage);
        }

        try
        {
            var command = new OleDbCommand(sqlCommand, connection);
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var newRow = dataTable.NewRow();

                var index = skipIndex;
                // Additional values fill columns in the dictionary's enumeration order, and their
                // keys are ignored. Reader fields then fill the remaining columns, starting from
                // field 0.
                foreach (var (_, value) in additionalColumns)
                {
                    newRow[index++] = value;
                }
                
                // Example: with RowKey and 2 additional values, index is 3, so column 3 gets
                // reader field 0 and column 4 gets field 1. Only empty strings become DBNull, and
                // DBNull from the reader is kept as is.
                for (var i = index; i < dataTable.Columns.Count; i++)
                {
                    var value = reader[(i - index)];
                    if (value.Equals(""))
                        newRow[i] = DBNull.Value;
                    else
                        newRow[i] = value;
                }

                dataTable.Rows.Add(newRow);
                result.TransferredRows++;
                recordCount++;
                // Writes once the buffer holds more than CommitBatchSize rows. With a size of
                // 1000, the first write happens on row 1001.
                if (recordCount > bulkLoadInformation.CommitBatchSize)
                {
                    await bulkCopy.WriteToServerAsync(dataTable);
                    dataTable.Clear();
                    recordCount = 0;
                }
            }

            if (recordCount > 0)
            {
                await bulkCopy.WriteToServerAsync(dataTable);
                dataTable.Clear();
            }
        }
        catch (Exception e)
        {
            var errorMessage = "Execution of SQL query for file \"" + filePath + "\" didn’t work because of error:\n" + e.Message;
            Log.Error(errorMessage);
            throw new RenlarelException(errorMessage);
        }

        return result;
    }
    
    /// <summary>
    /// Creates an ExcelDataReader over the raw base stream, bypassing the StreamReader's text
    /// decoding. It then passes the reader, buffer and bulk copy to ExecuteBulkLoadForXlsx.
    /// </summary>
    public BulkLoadExecutionResult ExecuteBulkLoadForXlsFile(BulkLoadInformation bulkLoadInformation)
    {
        long transferredRows = 0;

        using var targetConnection = _msSqlService.CreateSqlConnection(bulkLoadInformation.TargetTableConnectionString);
        targetConnection.Open();
        using var bulkCopy = new SqlBulkCopy(targetConnection, SqlBulkCopyOptions.TableLock, null)
        {
            BulkCopyTimeout = bulkLoadInformation.Timeout
        };
        var dataTable = GetDataTable(bulkLoadInformation.TargetTableConnectionString, bulkLoadInformation.TargetTableName, out var tableFullName);
        bulkCopy.DestinationTableName = tableFullName ?? bulkLoadInformation.TargetTableName;
        var columns = dataTable.Columns;
        var skipIndex = columns.Contains("RowKey") ? 1 : 0;
        foreach (DataColumn dataTableColumn in columns)
        {
            var columnName = dataTableColumn.ColumnName;
            bulkCopy.ColumnMappings.Add(new SqlBulkCopyColumnMapping(columnName, columnName));
        }

        using var reader = ExcelReaderFactory.CreateReader(bulkLoadInformation.StreamReader.BaseStream);

        transferredRows += ExecuteBulkLoadForXlsx(reader, bulkLoadInformation, bulkLoadInformation.XlsSheetName, skipIndex, bulkCopy, dataTable);

        return new BulkLoadExecutionResult()
        {
            DestinationTableName = bulkCopy.DestinationTableName,
            TransferredRows = transferredRows
        };
    }

    /// <summary>
    /// Loads rows from each worksheet whose name matches sheetNamePattern, or from only the first
    /// sheet when the pattern is empty. The buffer and counters carry across sheets, so one batch
    /// can hold rows from several sheets, and the final write covers the rest.
    /// </summary>
    private long ExecuteBulkLoadForXlsx(IExcelDataReader reader, BulkLoadInformation bulkLoadInformation, string sheetNamePattern, int skipIndex, SqlBulkCopy bulkCopy, DataTable dataTable)
    {
        var length = 0;
        long transferredRows = 0;
        var batchCount = 0;
        // When configured as 0, this is fixed from the first data row read and then kept for all
        // later sheets.
        var numberOfColumnsInTheFile = bulkLoadInformation.SourceFileColumnCount;
        var isSheetSelectionEmpty = string.IsNullOrEmpty(sheetNamePattern);
        // We have to go sequentially through all sheets. To process all sheets in loop.
        reader.Reset();
        do
        {
            if (isSheetSelectionEmpty || _excelService.IsSheetNameMatched(reader.Name, sheetNamePattern))
            {
                // The header row and skipped rows are consumed again at the start of each matching
                // sheet.
                if (bulkLoadInformation.FilesHaveHeaderRow)
                    reader.Read();

                for (var j = bulkLoadInformation.SkipFirstRows; j > 0 && reader.Read(); j--) { } // skip the first rows
                var emptyRowCount = 0;
                while (reader.Read())
                {

                    var newRow = dataTable.NewRow();
                    if (numberOfColumnsInTheFile == 0)
                        numberOfColumnsInTheFile = reader.FieldCount;
                    var numberOfSkippedColumns = 0;
                    // Unlike the CSV path, DeselectedColumns is read directly here, so it must not
                    // be null.
                    for (var i = 0; i < dataTable.Columns.Count - skipIndex + bulkLoadInformation.DeselectedColumns.Count; i++)
                    {
                        try
                        {
                            if (bulkLoadInformation.DeselectedColumns.Contains(i))
                            {
                                numberOfSkippedColumns++;
                                continue;
                            }

                            string valueString = "";
                            if (i > numberOfColumnsInTheFile - 1)
                            {
                                valueString = GetAdditionalColumnValue(i - numberOfColumnsInTheFile, bulkLoadInformation);
                            }
                            else
                            {
                                // The target column's type decides the parsing. Date and decimal
                                // columns go through converters, and all others take the cell's
                                // text.
                                var columnType = dataTable.Columns[i + skipIndex - numberOfSkippedColumns]?.DataType;
                                valueString = ParseCellValue(reader, columnType, i);
                            }

                            if (HasNullOrEmptyValue(valueString))
                            {
                                newRow[(i + skipIndex - numberOfSkippedColumns)] = DBNull.Value;
                                continue;
                            }

                            newRow[(i + skipIndex - numberOfSkippedColumns)] = valueString;
                        }
                        catch (Exception e)
                        {
                            // Rethrows any cell failure with the 1-based count of data rows added
                            // so far, the 1-based cell position and the raw cell value.
                            throw new RenlarelException($"{e.Message}\nRow: {transferredRows + 1}, Cell: {i + 1}, Value: {reader.GetValue(i)}");
                        }
                    }

                    // fieldsAreEmpty is true when at least one of the first
                    // numberOfColumnsInTheFile items has text. DBNull prints as empty, so a row of
                    // nulls counts as empty.
                    var fieldsAreEmpty = newRow.ItemArray.Take(numberOfColumnsInTheFile).Any(field => !string.IsNullOrEmpty(field.ToString()));

                    if (!fieldsAreEmpty)
                    {
                        // Empty rows are neither stored nor counted. A row with data resets the
                        // streak, and a streak of EmptyRowsLimit ends the sheet.
                        emptyRowCount++;
                        if (emptyRowCount >= EmptyRowsLimit)
                            break;
                        continue;
                    }

                    emptyRowCount = 0;

                    dataTable.Rows.Add(newRow);
                    length++;
                    transferredRows++;
                    if (length >= bulkLoadInformation.CommitBatchSize)
                    {
                        try
                        {
                            bulkCopy.WriteToServer(dataTable);
                            dataTable.Clear();
                            length = 0;
                            ++batchCount;
                        }
                        catch (InvalidOperationException e)
                        {
                            var message = PopulateErrorMessageWithRealRowNumber(bulkLoadInformation.CommitBatchSize, batchCount,
                                bulkLoadInformation.FilesHaveHeaderRow, e.Message);

                            throw new RenlarelException(message);
                        }
                        
                    }
                }

                // Without a pattern, the loop stops after the first sheet. With a pattern, it goes
                // on through every remaining sheet.
                if (isSheetSelectionEmpty)
                {
                    break;
                }
                
            }
        } while (reader.NextResult());

        if (length > 0)
        {
            try
            {
                bulkCopy.WriteToServer(dataTable);
                dataTable.Clear();
            }
            catch (InvalidOperationException e)
            {
                var message = PopulateErrorMessageWithRealRowNumber(bulkLoadInformation.CommitBatchSize, batchCount,
                    bulkLoadInformation.FilesHaveHeaderRow, e.Message);
                
                throw new RenlarelException(message);
            }
        }

        return transferredRows;
    }

    /// <summary>
    /// Missing fields are tolerated, and bad data throws a RenlarelException after logging the raw
    /// record. Text is encoded with the configured encoding, or Encoding.Default.
    /// </summary>
    private CsvConfiguration CreateCsvConfiguration(BulkLoadInformation bulkLoadInformation)
    {
        var csvConfiguration = new CsvConfiguration(CultureInfo.InvariantCulture)
        {
            Delimiter = bulkLoadInformation.FieldSeparator,
            MissingFieldFound = null,
            HasHeaderRecord = bulkLoadInformation.FilesHaveHeaderRow,
            Encoding = bulkLoadInformation.Encoding ?? Encoding.Default,
            BadDataFound = context =>
            {
                var message = $"Bad data found: Record: <{context.RawRecord}>.{Environment.NewLine}This usually happens when a text delimiter (e.g. \") appears in the middle of a column and is not escaped.";
                Log.Error(message);
                throw new RenlarelException(message);
            }
        };
        
        // With no enclosure, quoting is off, so quote characters stay in the data. Otherwise the
        // single enclosure character is both quote and escape, so a doubled quote inside a quoted
        // field reads as one. Convert.ToChar throws unless the enclosure is exactly one character.
        if (string.IsNullOrEmpty(bulkLoadInformation.Enclosure))
            csvConfiguration.Mode = CsvMode.NoEscape;
        else
        {
            var quote = Convert.ToChar(bulkLoadInformation.Enclosure);
            csvConfiguration.Quote = quote;
            csvConfiguration.Escape = quote;
        }

        return csvConfiguration;
    }

    /// <summary>
    /// "Orders" means dbo.Orders, and "sales.Orders" splits into schema sales and table Orders;
    /// parts after the second are ignored. Matching is case-insensitive, and columns come back in
    /// ordinal order. destinationTableName is set before the empty check, so the server's spelling
    /// is returned.
    /// </summary>
    private DataTable GetDataTable(string connectionString, string tableWithSchema, out string destinationTableName)
    {
        DataTable dataTable = new DataTable();

        string[] splitTable = tableWithSchema.Split(".");
        var tableName = splitTable[0];
        var schemaName = "dbo";

        if (splitTable.Length > 1)
        {
            schemaName = splitTable[0];
            tableName = splitTable[1];
        }

        using var targetConnection = _msSqlService.CreateSqlConnection(connectionString);
        targetConnection.Open();
        // GetSchema("Columns") without restrictions returns every column of the database on a
        // separate connection, and it is filtered here in memory.
        var schema = targetConnection.GetSchema("Columns").AsEnumerable()
            .Select(info => new
            {
                datasourcekey = info["TABLE_CATALOG"],
                TableSchema = info["TABLE_SCHEMA"],
                TableName = info["TABLE_NAME"],
                Position = info["ORDINAL_POSITION"],
                ColumnName = info["COLUMN_NAME"],
                DataType = info["DATA_TYPE"]
            })
            .Where(column => ((string) column.TableSchema).ToLowerInvariant() == schemaName.ToLowerInvariant() &&
                             ((string) column.TableName).ToLowerInvariant() == tableName.ToLowerInvariant())
            .OrderBy(arg => arg.Position);

        var root = schema.FirstOrDefault();
        var schemaNameFound = (string) root?.TableSchema;
        var tableNameFound = (string) root?.TableName;
        destinationTableName =
            (!string.IsNullOrWhiteSpace(schemaNameFound) && !string.IsNullOrWhiteSpace(tableNameFound))
                ? schemaNameFound + "." + tableNameFound
                : null;

        foreach (var column in schema)
        {
            dataTable.Columns.Add((string) column.ColumnName, GetType((string) column.DataType));
        }

        // An empty column list means no table matched the name, so the load stops before any bulk
        // copy.
        if (dataTable.Columns.Count <= 0)
        {
            Log.Error($"Target table {tableWithSchema} for bulkload cannot be found.");
            throw new RenlarelException($"Target table {tableWithSchema} for bulkload cannot be found");
        }
        
        return dataTable;
    }

    /// <summary>
    /// Any type name not listed, such as varchar, char or bit, maps to string and reaches the bulk
    /// copy as text.
    /// </summary>
    private Type GetType(string dataType)
    {
        return dataType switch
        {
            "nvarchar" => typeof(string),
            "tinyint" => typeof(byte),
            "smallint" => typeof(short),
            "int" => typeof(int),
            "bigint" => typeof(long),
            "date" => typeof(DateTime),
            "datetime" => typeof(DateTime),
            "decimal" => typeof(decimal),
            _ => typeof(string)
        };
    }

    /// <summary>
    /// Null, empty and "null" in any case, such as "NULL" or "Null", count as missing. Text made
    /// only of whitespace does not.
    /// </summary>
    private static bool HasNullOrEmptyValue(string value)
    {
        return string.IsNullOrEmpty(value) || value.Equals("null", StringComparison.OrdinalIgnoreCase);
    }

    private string PopulateErrorMessageWithRealRowNumber(long batchSize, long batchCount, bool hasHeaderRow, string errorMessage)
    {
        // Every "Row n" followed by one more character is replaced with row = batches written ×
        // batch size + n + 1 for a header. Example: batch size 1000, 2 written batches and a
        // header turn "Row 5." into "Row 2006.".
        var regex = new Regex(@"Row (\d+).");
        var matches = regex.Matches(errorMessage);
        foreach (Match match in matches)
        {
            var rowNumberString = match.Groups[1].Value;
            var oldRowNumberString = match.Value;
            var rowNumber = long.Parse(rowNumberString);
            var realRowNumber = batchCount * batchSize + rowNumber + (hasHeaderRow ? 1 : 0);
            errorMessage = errorMessage.Replace(oldRowNumberString, $"Row {realRowNumber}.");
        }

        return errorMessage;
    }

    /// <summary>
    /// Returns the cell as text for the target type. An IndexOutOfRangeException from the reader
    /// yields null, which callers store as DBNull.
    /// </summary>
    private string ParseCellValue(IExcelDataReader reader, Type columnType, int index)
    {
        try
        {
            var cellValue = reader.GetValue(index)?.ToString();

            if (columnType == typeof(DateTime))
                return ParseDateValue(cellValue);
            if (columnType == typeof(decimal))
                return ParseDecimalValue(reader, index);

            return cellValue;
        }
        catch (IndexOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// Converts the double through decimal and formats it in the current culture. If GetDouble
    /// fails, for example on a text cell, a RenlarelException is thrown with the reader's message.
    /// </summary>
    private string ParseDecimalValue(IExcelDataReader reader, int index)
    {
        try
        {
            var doubleValue = reader.GetDouble(index);
            var xlsDecimal = (decimal) doubleValue;
            return xlsDecimal.ToString();
        }
        catch (Exception e)
        {
            throw new RenlarelException("The value cannot be converted to a numeric value. " + e.Message);
        }
    }

    private string ParseDateValue(string value)
    {
        try
        {
            // A whole number is added as days minus 2 to the reference date. For example, "3"
            // gives the reference date plus 1 day.
            if (int.TryParse(value, out int seconds))
            {
                var referenceDate = new DateTime(1900, 1, 1);
                var cellDate = referenceDate.AddDays(seconds - 2);
                return cellDate.ToString();
            }

            // Other text is parsed in the current culture. Text that fits neither form is returned
            // unchanged, and results use the culture's default format.
            if (DateTime.TryParse(value, out DateTime validDate))
            {
                return validDate.ToString();
            }

        }
        catch (Exception e)
        {
            throw new RenlarelException("The value cannot be converted to a date. " + e.Message);
        }

        return value;
    }
}
