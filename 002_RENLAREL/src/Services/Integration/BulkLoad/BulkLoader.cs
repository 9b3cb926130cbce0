/*
 * Loads rows from CSV or text files, Excel workbooks and Access databases into an existing SQL
 * Server table through SqlBulkCopy. Each load method first calls GetDataTable, which reads the
 * target table's columns from the server schema into an empty DataTable. It then maps every column
 * by name onto itself, fills rows from the source and writes them to the server in batches,
 * clearing the table after each write. Source values pass as strings through helpers that turn
 * null-like text into DBNull, append generated extra columns and reformat decimals and dates. Bulk
 * copy failures on the CSV and Excel paths have their batch-relative row numbers rewritten to
 * positions in the source before being rethrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CsvHelper;
using CsvHelper.Configuration;
using ExcelDataReader;
using Microsoft.Data.SqlClient;
using RENLAREL.Models.Integration.BulkLoad;
using RENLAREL.Models.Integration.StepDetails;
using Serilog;
using RENLAREL.Services.Excel;
using AdditionalColumnType = RENLAREL.Models.Integration.StepDetails.FileImportStepDetails.AdditionalColumnType;

namespace RENLAREL.Services.Integration.BulkLoad
{
    /// <summary>
    /// Holds only the injected services and no per-load state, so every load method builds its own
    /// connection, bulk copy and DataTable.
    /// </summary>
    public class BulkLoader : IBulkLoader
    {
        /// <summary>
        /// Creates the SQL connections used both for bulk copying and for reading the target
        /// table's column schema.
        /// </summary>
        private readonly ISqlService _sqlService;
        /// <summary>
        /// Used only to read the password of an Access file before opening it.
        /// </summary>
        private readonly IMdbService _mdbService;
        /// <summary>
        /// Decides whether a worksheet name matches the configured sheet pattern.
        /// </summary>
        private readonly IExcelService _excelService;
        /// <summary>
        /// Number of consecutive empty worksheet rows after which the rest of a sheet is ignored.
        /// </summary>
        private const int EmptyRowsLimit = 5;

        public BulkLoader(ISqlService sqlService, IMdbService mdbService, IExcelService excelService)
        {
            _sqlService = sqlService;
            _mdbService = mdbService;
            _excelService = excelService;
        }

        /// <summary>
        /// Streams a delimited file into the target table. It skips the header when configured,
        /// maps each record field by field onto table columns, and flushes rows every
        /// CommitBatchSize rows plus once more for the remainder. The result carries the resolved
        /// table name and the number of data rows added to the DataTable.
        /// </summary>
        public BulkLoadExecutionResult ExecuteBulkLoadForCsvFile(BulkLoadInformation bulkLoadInformation)
        {
            var batchCount = 0;
            long rowsTransferred = 0;
            // Despite the name, this counts batches already written, which the error message
            // rewriting needs to compute absolute row numbers.
            int csvFileRowsCount = 0;
            var config = CreateCsvConfiguration(bulkLoadInformation);
            using var csv = new CsvReader(bulkLoadInformation.StreamReader, config);
            using var sqlConnection = _sqlService.CreateSqlConnection(bulkLoadInformation.TargetTableConnectionString);
            sqlConnection.Open();
            // TableLock takes a bulk update lock on the destination; with no external transaction,
            // batches already written stay in the table if a later write fails.
            using var bulkCopy = new SqlBulkCopy(sqlConnection, SqlBulkCopyOptions.TableLock, null);
            bulkCopy.BulkCopyTimeout = bulkLoadInformation.Timeout;
            var dataTable = GetDataTable(bulkLoadInformation.TargetTableConnectionString,
                bulkLoadInformation.TargetTableName, out var destinationTableName);
            // GetDataTable returns the name with the schema and casing found on the server, or
            // null when it could not derive one, in which case the configured name is used as
            // given.
            bulkCopy.DestinationTableName = destinationTableName ?? bulkLoadInformation.TargetTableName;
            var columns = dataTable.Columns;
            // When the target has a RowKey column, file values are shifted one table column to the
            // right, so the table's first column receives no file value.
            var skipIndex = columns.Contains("RowKey") ? 1 : 0;
            var cultureInfo = Thread.CurrentThread.CurrentCulture;
            // Source and destination names are identical because the DataTable was built from the
            // destination's own schema.
            foreach (DataColumn c in columns)
            {
                var columnName = c.ColumnName;
                bulkCopy.ColumnMappings.Add(new SqlBulkCopyColumnMapping(columnName, columnName));
            }

            // A count of zero means unknown; it is then taken from the first data record and kept
            // for the rest of the file.
            var originalColumnCount = bulkLoadInformation.SourceFileColumnCount;
            if (bulkLoadInformation.FilesHaveHeaderRow)
                csv.Read();

            while (csv.Read())
            {
                if (originalColumnCount == 0)
                {
                    originalColumnCount = csv.Parser.Count;
                }

                var row = dataTable.NewRow();

                var columnIndex = 0;
                var deselectedColumns = 0;
                // The loop runs over source positions, which include deselected columns, so its
                // bound adds their count back. Example: six table columns including RowKey and two
                // deselected columns give positions 0 to 6, of which five reach the table.
                for (var i = 0; i < dataTable.Columns.Count - skipIndex + bulkLoadInformation.DeselectedColumns?.Count; i++)
                {
                    // A deselected position is not read and shifts every later value one table
                    // column to the left.
                    if (bulkLoadInformation.DeselectedColumns.Contains(i))
                    {
                        deselectedColumns++;
                        continue;
                    }
                    var value = "";
                    // Positions past the file's own field count are generated columns; position
                    // minus field count selects the AdditionalColumns entry, so with four fields
                    // position 5 asks for additional column 1.
                    if (i > originalColumnCount - 1)
                    {
                        value = GetAdditionalColumnValue(i - originalColumnCount, bulkLoadInformation);
                    }
                    else
                    {
                        value = csv.GetField(i);
                    }

                    try
                    {
                        // Maps a source position to a table column. Example: RowKey present,
                        // position 4 and one earlier deselected column give table column 4 + 1 - 1
                        // = 4.
                        columnIndex = i + skipIndex - deselectedColumns;
                        // Empty text, a missing additional column and short null markers all
                        // become DBNull.
                        if (HasNullOrEmptyValue(value))
                        {
                            row[columnIndex] = DBNull.Value;
                            continue;
                        }

                        // Decimal values are rewritten with the current culture's separators
                        // before being stored.
                        if (columns[columnIndex]?.DataType == typeof(decimal))
                        {
                            value = FormatDecimalValue(bulkLoadInformation, cultureInfo, value);
                        }
                    }
                    catch (NullReferenceException ex)
                    {
                        // The original exception is not passed on, so the caller sees only the
                        // file name and the hint text.
                        Log.Error(
                            "Error when reading value from CSV or TXT file {FileName}: {E.Message}. This error usually occurs\r\n" +
                            "                                  when the source file and the target table have a different number of columns. Please also check if the\r\n" +
                            "                                  field separator and the text delimiter of the CSV file are set correctly to enable correct parsing.", bulkLoadInformation.SourceFileName, ex.Message);
                        throw new Exception($"Error when reading value from CSV or TXT file {bulkLoadInformation.SourceFileName}. This error usually occurs\r\n" +
                                            $"                            when the source file and the target table have a different number of columns.\\nPlease also check if the\r\n" +
                                            $"                            field separator and the text delimiter of the CSV file are set correctly to enable correct parsing.");
                    }

                    // The string goes into a typed column, so the DataRow converts it to the
                    // column's type; a value that cannot convert throws here, outside the try
                    // block.
                    row[columnIndex] = value;
                }

                dataTable.Rows.Add(row);
                batchCount++;
                rowsTransferred++;
                // A full batch is written and the DataTable cleared, so memory holds at most one
                // batch of rows.
                if (batchCount >= bulkLoadInformation.CommitBatchSize)
                {
                    try
                    {
                        bulkCopy.WriteToServer(dataTable);
                        dataTable.Clear();
                        batchCount = 0;
                        csvFileRowsCount++;
                    }
                    catch (InvalidOperationException ex)
                    {
                        // Row numbers reported by the bulk copy refer to the current batch;
                        // PopulateErrorMessageWithRealRowNumber turns them into file rows using
                        // the number of batches already written.
                        var errorMessage = PopulateErrorMessageWithRealRowNumber(
                            bulkLoadInformation.CommitBatchSize,
                            csvFileRowsCount,
                            bulkLoadInformation.FilesHaveHeaderRow,
                            ex.Message);

                        throw new Exception(errorMessage);
                    }
                }
            }

            // Writes the last partial batch; when the row count is an exact multiple of
            // CommitBatchSize nothing remains and no extra write happens.
            if (batchCount > 0)
            {
                try
                {
                    bulkCopy.WriteToServer(dataTable);
                    dataTable.Clear();
                }
                catch (InvalidOperationException ex)
                {
                    var errorMessage = PopulateErrorMessageWithRealRowNumber(
                        bulkLoadInformation.CommitBatchSize,
                        csvFileRowsCount,
                        bulkLoadInformation.FilesHaveHeaderRow,
                        ex.Message);

                    throw new Exception(errorMessage);
                }
            }

            return new BulkLoadExecutionResult
            {
                DestinationTableName = bulkCopy.DestinationTableName,
                TransferredRows = rowsTransferred
            };
        }

        /// <summary>
        /// Rewrites a number from the file's separators into the given culture's currency
        /// separators; configured separators win, empty ones fall back to the culture's number
        /// separators. Example with group "." and decimal ",": "1.234,5" splits into "1.234" and
        /// "5", the dot becomes the culture's group separator, and under invariant culture the
        /// result is "1,234.5".
        /// </summary>
        public string FormatDecimalValue(BulkLoadInformation bulkLoadInformation, CultureInfo culture, string value)
        {
            var groupSeparator = string.IsNullOrEmpty(bulkLoadInformation.GroupSeparator)
                ? culture.NumberFormat.NumberGroupSeparator
                : bulkLoadInformation.GroupSeparator;
            var decimalSeparator = string.IsNullOrEmpty(bulkLoadInformation.DecimalSeparator)
                ? culture.NumberFormat.NumberDecimalSeparator
                : bulkLoadInformation.DecimalSeparator;
            // Empty pieces are dropped, so decimalParts[0] exists only when the value has some
            // text besides separators; callers pass only non-empty values.
            var decimalParts = value.Split(decimalSeparator, StringSplitOptions.RemoveEmptyEntries);
            // More than two pieces means the decimal separator also served as a grouping mark; all
            // pieces but the last are rejoined with the group separator. Example with decimal ","
            // and group ".": "1,234,56" gives integer part "1.234" and fraction "56".
            var intPart = decimalParts.Length > 2
                ? string.Join(groupSeparator, decimalParts.Take(decimalParts.Length - 1))
                : decimalParts[0];
            // Without a decimal separator the fraction defaults to "00", so "42" becomes "42", the
            // culture's decimal separator and "00".
            var fractionPart = decimalParts.Length > 1
                ? decimalParts.Last()
                : "00";

            intPart = intPart.Replace(groupSeparator, culture.NumberFormat.CurrencyGroupSeparator);
            return intPart + culture.NumberFormat.CurrencyDecimalSeparator + fractionPart;
        }

        /// <summary>
        /// Produces the value of a generated column from file metadata or a fixed text. No matching
        /// entry gives null, which callers store as DBNull; an entry whose type was never chosen
        /// stops the load with an exception naming the file.
        /// </summary>
        private string GetAdditionalColumnValue(int index, BulkLoadInformation bulkLoadInformation)
        {
            var additionalColumn = bulkLoadInformation.AdditionalColumns?.Find(column => column.Index == index);

            if (additionalColumn == null)
            {
                return null;
            }

            switch (additionalColumn.AdditionalColumnType)
            {
                case AdditionalColumnType.Empty:
                    throw new Exception("Additional column type of import file " + bulkLoadInformation.SourceFileName + " is not selected.");
                case AdditionalColumnType.FileName:
                    return bulkLoadInformation.SourceFileName;
                case AdditionalColumnType.FilePath:
                    return bulkLoadInformation.FilePath;
                case AdditionalColumnType.FileModificationDate:
                    // Formatted with the current culture's default date and time pattern.
                    return bulkLoadInformation.FileModificationDate.ToString();
                case AdditionalColumnType.StaticValue:
                    return additionalColumn.StaticValue;
                default:
                    return null;
            }
        }

        /// <param name="additionalColumns">Dictionary mapping the column name and its value that should be imported into the SQL table as well</param>
        public void ExecuteBulkLoadForDatevCsvFile(
            BulkLoadInformation bulkLoadInformation,
            IDictionary<string, object> additionalColumns)
        {
            // Loads a delimited file whose rows are prefixed with fixed values: each row receives
            // the additionalColumns values first, in the dictionary's enumeration order, then the
            // file fields in order. This path has no deselected columns, generated columns or
            // decimal reformatting, and returns no result.
            var batchCount = 0;
            var config = CreateCsvConfiguration(bulkLoadInformation);
            using var csv = new CsvReader(bulkLoadInformation.StreamReader, config);
            using var sqlConnection = _sqlService.CreateSqlConnection(bulkLoadInformation.TargetTableConnectionString);
            sqlConnection.Open();
            using var bulkCopy = new SqlBulkCopy(sqlConnection, SqlBulkCopyOptions.TableLock, null);
            bulkCopy.BulkCopyTimeout = bulkLoadInformation.Timeout;
            var dataTable = GetDataTable(bulkLoadInformation.TargetTableConnectionString,
                bulkLoadInformation.TargetTableName, out var destinationTableName);
            bulkCopy.DestinationTableName = destinationTableName ?? bulkLoadInformation.TargetTableName;
            var columns = dataTable.Columns;
            var skipIndex = columns.Contains("RowKey") ? 1 : 0;
            foreach (DataColumn c in columns)
            {
                var columnName = c.ColumnName;
                bulkCopy.ColumnMappings.Add(new SqlBulkCopyColumnMapping(columnName, columnName));
            }

            if (bulkLoadInformation.FilesHaveHeaderRow)
                csv.Read();

            while (csv.Read())
            {
                var row = dataTable.NewRow();
                // Example: with a RowKey column and two additional values, those values fill table
                // columns 1 and 2 and file field 0 lands in column 3.
                var index = skipIndex;
                foreach (var keyValuePair in additionalColumns)
                {
                    row[index++] = keyValuePair.Value;
                }
                // The table's column count drives the loop, so file fields beyond the table's
                // columns are never read.
                for (var i = index; i < dataTable.Columns.Count; i++)
                {
                    var value = csv.GetField(i - index);
                    // Only an exactly empty field becomes DBNull here; text such as "NULL" is
                    // stored as it is.
                    if (value.Equals(""))
                    {
                        row[i] = DBNull.Value;
                    }
                    else
                    {
                        row[i] = value;
                    }
                }

                dataTable.Rows.Add(row);
                batchCount++;
                // The write happens once the count exceeds CommitBatchSize, so a full batch here
                // holds CommitBatchSize + 1 rows.
                if (batchCount > bulkLoadInformation.CommitBatchSize)
                {
                    bulkCopy.WriteToServer(dataTable);
                    dataTable.Clear();
                    batchCount = 0;
                }
            }

            if (batchCount > 0)
            {
                bulkCopy.WriteToServer(dataTable);
                dataTable.Clear();
            }
        }

        /// <summary>
        /// Runs the query from sqlFile against an Access database file and bulk copies the result
        /// rows, prefixed with the additionalColumns values, into the target table. Everything sits
        /// inside an OperatingSystem.IsWindows check, so on other systems the task completes
        /// without loading anything. Rows are filled as in ExecuteBulkLoadForDatevCsvFile, except
        /// that reader values keep their provider types.
        /// </summary>
        public async Task ExecuteBulkLoadForDatevMDBFile(
            BulkLoadInformation bulkLoadInformation,
            string filePath,
            DatevSqlFile sqlFile,
            IDictionary<string, object> additionalColumns)
        {
            var batchCount = 0;
            if (OperatingSystem.IsWindows())
            {
                using var sqlConnection = _sqlService.CreateSqlConnection(bulkLoadInformation.TargetTableConnectionString);
                await sqlConnection.OpenAsync();
                using var bulkCopy =
                    new SqlBulkCopy(sqlConnection, SqlBulkCopyOptions.TableLock, null);
                bulkCopy.BulkCopyTimeout = bulkLoadInformation.Timeout;
                var dataTable = GetDataTable(bulkLoadInformation.TargetTableConnectionString,
                    bulkLoadInformation.TargetTableName, out var destinationTableName);
                bulkCopy.DestinationTableName = destinationTableName ?? bulkLoadInformation.TargetTableName;
                var columns = dataTable.Columns;
                var skipIndex = columns.Contains("RowKey") ? 1 : 0;
                foreach (DataColumn c in columns)
                {
                    var columnName = c.ColumnName;
                    bulkCopy.ColumnMappings.Add(new SqlBulkCopyColumnMapping(columnName, columnName));
                }

                // A failure to read the password is only logged, and the open is then tried
                // without one.
                string password = null;
                try
                {
                    password = _mdbService.ReadMdbPassword(filePath);
                }
                catch (Exception e)
                {
                    Log.Error(e, "Error when retrieving password from .mdb file.");
                }

                // Uses the ACE OLE DB provider; a password, when found, is appended as the Jet
                // OLEDB database password property.
                var connectionString =
                    $"Provider=Microsoft.ACE.OLEDB.12.0;Data Source={filePath};";
                if (!string.IsNullOrEmpty(password))
                {
                    connectionString += $";Jet OLEDB:Database Password={password}";
                }

                using var mdbFileConnection = new OleDbConnection(connectionString);
                try
                {
                    await mdbFileConnection.OpenAsync();
                }
                catch (Exception ex)
                {
                    // Closes the connection only if the failed open left it open; the message adds
                    // a hint about installing the Access database engine and is logged and thrown.
                    if (mdbFileConnection != null && mdbFileConnection.State == ConnectionState.Open)
                    {
                        await mdbFileConnection.CloseAsync();
                    }

                    var msg =
                        $"{ex.Message}\nPlease make sure that the Microsoft Access Database Engine (64bit) is installed. You can download it at https://www.microsoft.com/en-US/download/details.aspx?id=54920";
                    Log.Error(msg);
                    throw new Exception(msg);
                }

                try
                {
                    var cmd = new OleDbCommand(sqlFile.Command, mdbFileConnection);
                    using var csv = await cmd.ExecuteReaderAsync();
                    while (await csv.ReadAsync())
                    {
                        var row = dataTable.NewRow();
                        var index = skipIndex;
                        foreach (var keyValuePair in additionalColumns)
                        {
                            row[index++] = keyValuePair.Value;
                        }
                        for (var i = index; i < dataTable.Columns.Count; i++)
                        {
                            // A database null arrives as DBNull and is stored as such; only an
                            // empty string is turned into DBNull explicitly.
                            var value = csv.GetValue(i - index);
                            if (value.Equals(""))
                            {
                                row[i] = DBNull.Value;
                            }
                            else
                            {
                                row[i] = value;
                            }
                        }

                        dataTable.Rows.Add(row);
                        batchCount++;
                        // Same exceeding check as the Datev CSV variant, so full batches hold one
                        // row more than CommitBatchSize.
                        if (batchCount > bulkLoadInformation.CommitBatchSize)
                        {
                            await bulkCopy.WriteToServerAsync(dataTable);
                            dataTable.Clear();
                            batchCount = 0;
                        }
                    }

                    if (batchCount > 0)
                    {
                        await bulkCopy.WriteToServerAsync(dataTable);
                        dataTable.Clear();
                    }
                }
                catch (Exception e)
                {
                    // Any failure while querying, filling rows or writing is reported with the
                    // script file's name; row numbers are not rewritten on this path.
                    var msg =
                        $"Execution of SQL query from file \"{sqlFile.NameOfScriptFile}\" didn’t work because of error:\n{e.Message}";
                    Log.Error(msg);
                    throw new Exception(msg);
                }
            }
        }

        /// <summary>
        /// Loads an Excel workbook from the base stream of the given StreamReader, with
        /// ExcelDataReader choosing the reader for the stream's format. Sheet selection, row
        /// reading and batching happen in ExecuteBulkLoadForXlsx, which receives the prepared bulk
        /// copy and DataTable.
        /// </summary>
        public BulkLoadExecutionResult ExecuteBulkLoadForXlsFile(BulkLoadInformation bulkLoadInformation)
        {
            long rowsTransferred = 0;
            using var sqlConnection = _sqlService.CreateSqlConnection(bulkLoadInformation.TargetTableConnectionString);
            sqlConnection.Open();
            using var bulkCopy = new SqlBulkCopy(sqlConnection, SqlBulkCopyOptions.TableLock, null);
            bulkCopy.BulkCopyTimeout = bulkLoadInformation.Timeout;
            var dataTable = GetDataTable(bulkLoadInformation.TargetTableConnectionString,
                bulkLoadInformation.TargetTableName, out var destinationTableName);
            bulkCopy.DestinationTableName = destinationTableName ?? bulkLoadInformation.TargetTableName;
            var columns = dataTable.Columns;
            var skipIndex = columns.Contains("RowKey") ? 1 : 0;
            foreach (DataColumn c in columns)
            {
                var columnName = c.ColumnName;
                bulkCopy.ColumnMappings.Add(new SqlBulkCopyColumnMapping(columnName, columnName));
            }

            using var reader = ExcelReaderFactory.CreateReader(bulkLoadInformation.StreamReader.BaseStream);
            {
                rowsTransferred += ExecuteBulkLoadForXlsx(
                    reader,
                    bulkLoadInformation,
                    bulkLoadInformation.XlsSheetName,
                    skipIndex,
                    bulkCopy,
                    dataTable);
                return new BulkLoadExecutionResult
                {
                    DestinationTableName = bulkCopy.DestinationTableName,
                    TransferredRows = rowsTransferred
                };
            }
        }

        /// <summary>
        /// Copies the rows of one or more worksheets through the shared bulk copy and returns how
        /// many rows were added. Without a sheet pattern only the first sheet is read. With a
        /// pattern, every matching sheet is read in workbook order, each with its own header skip
        /// and empty-row count. Batches, row totals and the detected column count carry over
        /// between sheets.
        /// </summary>
        private long ExecuteBulkLoadForXlsx(
            IExcelDataReader reader,
            BulkLoadInformation bulkLoadInformation,
            string sheetNamePattern,
            int skipIndex,
            SqlBulkCopy bulkCopy,
            DataTable dataTable)
        {
            var batchCount = 0;
            long rowsTransferred = 0;
            int xlsFileRowsCount = 0;

            var originalColumnCount = bulkLoadInformation.SourceFileColumnCount;

            var ignoreSheetPattern = string.IsNullOrEmpty(sheetNamePattern);
            // Rewinds to the first sheet so the do-while starts there regardless of earlier reads.
            reader.Reset();
            do
            {
                // Inside a do-while, continue jumps straight to NextResult, so a sheet that does
                // not match is skipped without reading its rows.
                if (!ignoreSheetPattern && !_excelService.IsSheetNameMatched(reader.Name, sheetNamePattern))
                    continue;

                if (bulkLoadInformation.FilesHaveHeaderRow)
                    reader.Read();

                var consecutiveEmptyRows = 0;
                while (reader.Read())
                {
                    var row = dataTable.NewRow();
                    // Taken from the first row of the first sheet read and kept, so later sheets
                    // are mapped with that same width.
                    if (originalColumnCount == 0)
                    {
                        originalColumnCount = reader.FieldCount;
                    }

                    var deselectedColumns = 0;
                    // Positions cover the table's columns minus RowKey plus the deselected ones,
                    // as in the CSV loader.
                    for (var i = 0; i < dataTable.Columns.Count - skipIndex + bulkLoadInformation.DeselectedColumns.Count; i++)
                    {
                        try
                        {
                            if (bulkLoadInformation.DeselectedColumns.Contains(i))
                            {
                                deselectedColumns++;
                                continue;
                            }

                            var value = "";
                            if (i > originalColumnCount - 1)
                            {
                                value = GetAdditionalColumnValue(i - originalColumnCount, bulkLoadInformation);
                            }
                            else
                            {
                                // The target column's type is looked up first so dates and
                                // decimals are converted from the cell value rather than its plain
                                // text.
                                var columnType = dataTable.Columns[i + skipIndex - deselectedColumns].DataType;
                                value = ParseCellValue(reader, columnType, i);
                            }

                            if (HasNullOrEmptyValue(value))
                            {
                                row[i + skipIndex - deselectedColumns] = DBNull.Value;
                                continue;
                            }

                            row[i + skipIndex - deselectedColumns] = value;
                        }
                        catch (Exception e)
                        {
                            // Row is the count of rows added so far plus one, across all sheets
                            // and excluding header and empty rows, so it can differ from the sheet
                            // row; Cell is the one-based source position.
                            throw new Exception($"{e.Message}\nRow: {rowsTransferred + 1}, Cell: {i+1}, Value: {reader.GetValue(i)?.ToString()}");
                        }
                    }

                    //Check whether row is empty
                    var rowIsEmpty = row.ItemArray.Any(@field => !string.IsNullOrEmpty(@field.ToString()));

                    // The flag is true when at least one field has text; DBNull renders as an
                    // empty string, so a row counts as empty only when every cell is empty.
                    // Shorter runs of empty rows are dropped without being loaded, and
                    // EmptyRowsLimit such rows in a row end the sheet.
                    if (!rowIsEmpty)
                    {
                        consecutiveEmptyRows++;
                        if (consecutiveEmptyRows >= EmptyRowsLimit)
                        {
                            break;
                        }
                    }
                    else
                    {
                        consecutiveEmptyRows = 0;
                        dataTable.Rows.Add(row);
                        batchCount++;
                        rowsTransferred++;
                        // Same per-batch flush as the CSV loader, again counting written batches
                        // for row number rewriting.
                        if (batchCount >= bulkLoadInformation.CommitBatchSize)
                        {
                            try
                            {
                                bulkCopy.WriteToServer(dataTable);
                                dataTable.Clear();
                                batchCount = 0;
                                xlsFileRowsCount++;
                            }
                            catch (InvalidOperationException ex)
                            {
                                var errorMessage = PopulateErrorMessageWithRealRowNumber(
                                    bulkLoadInformation.CommitBatchSize,
                                    xlsFileRowsCount,
                                    bulkLoadInformation.FilesHaveHeaderRow,
                                    ex.Message);

                                throw new Exception(errorMessage);
                            }
                        }
                    }
                }

                // Without a pattern the first sheet is the only one processed.
                if (ignoreSheetPattern)
                    break;
            }
            while (reader.NextResult());

            //Last batch
            if (batchCount > 0)
            {
                try
                {
                    bulkCopy.WriteToServer(dataTable);
                    dataTable.Clear();
                }
                catch (InvalidOperationException ex)
                {
                    var errorMessage = PopulateErrorMessageWithRealRowNumber(
                        bulkLoadInformation.CommitBatchSize,
                        xlsFileRowsCount,
                        bulkLoadInformation.FilesHaveHeaderRow,
                        ex.Message);

                    throw new Exception(errorMessage);
                }
            }

            return rowsTransferred;
        }

        /// <summary>
        /// Builds the CsvHelper settings from the load information, parsing with invariant culture
        /// so separators come only from the configuration. Malformed quoting makes BadDataFound log
        /// the raw record and abort the load.
        /// </summary>
        private CsvConfiguration CreateCsvConfiguration(BulkLoadInformation bulkLoadInformation)
        {
            var csvConfiguration = new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                Delimiter = bulkLoadInformation.FieldSeparator,
                HasHeaderRecord = bulkLoadInformation.FilesHaveHeaderRow,
                Encoding = bulkLoadInformation.Encoding ?? Encoding.Default,
                BadDataFound = context =>
                {
                    var errorMessage = "Bad data found: " +
                          $"Record: <{context.RawRecord}>." +
                          $"{Environment.NewLine}" +
                          "This usually happens when a text delimiter (e.g. \") appears in the middle of a column and is not escaped.";
                    Log.Error(errorMessage);
                    throw new Exception(errorMessage);
                }
            };

            // No enclosure selects NoEscape mode, where quote characters are ordinary text and
            // only the delimiter splits fields.
            if (string.IsNullOrEmpty(bulkLoadInformation.Enclosure))
            {
                csvConfiguration.Mode = CsvMode.NoEscape;
            }
            else
            {
                // Convert.ToChar on a string accepts exactly one character, so a longer enclosure
                // throws here. Using the same character as quote and escape means a doubled
                // enclosure inside a quoted field stands for one literal enclosure.
                var enclosure = Convert.ToChar(bulkLoadInformation.Enclosure);
                csvConfiguration.Quote = enclosure;
                csvConfiguration.Escape = enclosure;
            }

            return csvConfiguration;
        }

        /// <summary>
        /// Builds an empty DataTable whose columns match the target table's order and types, and
        /// reports the server's own schema-qualified name. Example: "sales.Orders" looks up schema
        /// sales and table Orders, "Orders" alone uses schema dbo, and parts after the second are
        /// ignored. Matching is case-insensitive, so the returned name takes the server's casing.
        /// </summary>
        private DataTable GetDataTable(string connectionString, string tableWithSchema, out string destinationTableName)
        {
            DataTable dataTable = new DataTable();
            var tableParts = tableWithSchema.Split(".");
            var tableName = tableParts[0];
            var schemaName = "dbo";
            if (tableParts.Length > 1)
            {
                schemaName = tableParts[0];
                tableName = tableParts[1];
            }

            // Uses its own short-lived connection, separate from the one the bulk copy holds.
            using var sqlConnection = _sqlService.CreateSqlConnection(connectionString);
            sqlConnection.Open();
            // The Columns schema collection lists the columns of every table in the connection's
            // database; filtering to the target happens in memory below.
            var schema = sqlConnection.GetSchema("Columns");
            var columns = schema.AsEnumerable().Select(info =>
                new
                {
                    TableCatalog = info["TABLE_CATALOG"],
                    TableSchema = info["TABLE_SCHEMA"],
                    TableName = info["TABLE_NAME"],
                    Position = info["ORDINAL_POSITION"],
                    ColumnName = info["COLUMN_NAME"],
                    DataType = info["DATA_TYPE"]
                });
            columns = columns.Where(column =>
                ((string)column.TableSchema).ToLowerInvariant() == schemaName.ToLowerInvariant() &&
                ((string)column.TableName).ToLowerInvariant() == tableName.ToLowerInvariant());
            // Ordinal order keeps DataTable column indexes aligned with the positional filling
            // done by the loaders.
            columns = columns.OrderBy(arg => arg.Position);

            var firstColumn = columns.FirstOrDefault();
            var tableSchema = (string)firstColumn?.TableSchema;
            var tableNameFound = (string)firstColumn?.TableName;
            // Null when no column matched, a case that throws below anyway.
            destinationTableName = (!string.IsNullOrWhiteSpace(tableSchema) && !string.IsNullOrWhiteSpace(tableNameFound))
                ? tableSchema + "." + tableNameFound : null;

            foreach (var column in columns)
            {
                dataTable.Columns.Add((string)column.ColumnName, GetType((string)column.DataType));
            }

            if (dataTable.Columns.Count <= 0)
            {
                Log.Error($"Target table {tableWithSchema} for bulkload cannot be found.");
                throw new Exception($"Target table {tableWithSchema} for bulkload cannot be found");
            }

            return dataTable;
        }

        /// <summary>
        /// Maps SQL Server type names to DataTable column types. Only the listed names get a
        /// specific type; every other one, such as varchar, bit or float, becomes string and is
        /// sent as text.
        /// </summary>
        private Type GetType(string dataType)
        {
            Type type;
            switch (dataType)
            {
                case "nvarchar":
                    type = typeof(string);
                    break;
                case "tinyint":
                    type = typeof(byte);
                    break;
                case "smallint":
                    type = typeof(short);
                    break;
                case "int":
                    type = typeof(int);
                    break;
                case "bigint":
                    type = typeof(long);
                    break;
                case "date":
                    type = typeof(DateTime);
                    break;
                case "datetime":
                    type = typeof(DateTime);
                    break;
                case "decimal":
                    type = typeof(decimal);
                    break;
                default:
                    type = typeof(string);
                    break;
            }

            return type;
        }

        /// <summary>
        /// Treats empty text and short null markers as missing. Any value under seven characters
        /// containing "null" in any case matches, so "NULL" and "(null)" become DBNull while
        /// "nullable" stays text; null input also counts as missing.
        /// </summary>
        private bool HasNullOrEmptyValue(string value)
        {
            return string.IsNullOrEmpty(value) || (value.Length < 7 && value.ToLowerInvariant().Contains("null"));
        }

        /// <summary>
        /// Rewrites every "Row N." in a bulk copy message into the row's place in the file;
        /// batchCount is the number of batches already written and a header adds one. Example:
        /// batch size 1000, two batches written, header present, "Row 5." becomes "Row 2006.".
        /// </summary>
        private string PopulateErrorMessageWithRealRowNumber(long batchSize, long batchCount, bool hasHeaderRow, string errorMessage)
        {
            var regex = new Regex("Row (\\d+).");
            var matches = regex.Matches(errorMessage);
            foreach (Match match in matches)
            {
                var batchRowNumberString = match.Groups[1].Value;
                var phrase = match.Value;

                var batchNumber = long.Parse(batchRowNumberString);
                var fileNumber = (batchCount * batchSize) + batchNumber + (hasHeaderRow ? 1 : 0);

                // Each match's exact text is replaced throughout the message, so repeated
                // identical phrases are all rewritten by the first Replace.
                errorMessage = errorMessage.Replace(phrase, $"Row {fileNumber}.");
            }
            return errorMessage;
        }

        /// <summary>
        /// Reads a cell by source position and turns it into text for the DataRow. Date and decimal
        /// target columns go through dedicated parsing, every other cell uses its ToString, and an
        /// empty cell gives null.
        /// </summary>
        private string ParseCellValue(IExcelDataReader reader, Type columnType, int index)
        {
            var value = reader.GetValue(index)?.ToString();

            if (columnType == typeof(DateTime))
            {
                return ParseDateValue(value);
            }

            if (columnType == typeof(decimal))
            {
                return ParseDecimalValue(reader, index);
            }

            return value;
        }

        /// <summary>
        /// Reads the cell as a double and converts it to decimal, formatted with the current
        /// culture. A cell the reader cannot return as a double ends in an exception with a
        /// conversion message.
        /// </summary>
        private string ParseDecimalValue(IExcelDataReader reader, int index)
        {
            try
            {
                double numericValue = reader.GetDouble(index);
                decimal decimalValue = (decimal)numericValue;
                return decimalValue.ToString();
            }
            catch (Exception e)
            {
                throw new Exception("The value cannot be converted to a numeric value. " + e.Message);
            }
        }

        /// <summary>
        /// Accepts either a whole-number day serial or any text DateTime can parse, returning the
        /// date formatted in the current culture. Anything else is returned unchanged and left to
        /// the DataRow conversion.
        /// </summary>
        private string ParseDateValue(string value)
        {
            try
            {
                // Try to parse value which is stored as the number of days since 01/01/1900.
                if (int.TryParse(value, out var dayNumber))
                {
                    var dateFrom1900 = new DateTime(1900, 1, 1);
                    // The offset of two matches Excel's serial count, which includes a nonexistent
                    // 29 February 1900, for serials from 61 on; for example 61 gives 1 March 1900.
                    var date = dateFrom1900.AddDays(dayNumber - 2);
                    return date.ToString();
                }

                //Try to parse date as it is
                if (DateTime.TryParse(value, out var frontendDateFormat))
                {
                    return frontendDateFormat.ToString();
                }

                return value;
            }
            catch (Exception e)
            {
                throw new Exception("The value cannot be converted to a date. " + e.Message);
            }
        }
    }
}
