/*
 * Reads one SAP table through a function module with an RFC_READ_TABLE-style interface, fetching
 * it in packages and handing each package to a callback supplied by the caller. Run configures the
 * wrapped function once: query table, optional ORDERBY, selected fields and WHERE clause. It then
 * loops, setting ROWSKIPS to the rows already received plus the configured offset, executing the
 * call and turning known ABAP exceptions into descriptive errors. Each package's output rows are
 * wrapped in an RfcReadTableResult whose column layout comes from the FIELDS table. When currency
 * adjustment is enabled, InitializeCurrencyConversion runs before the loop so every package can be
 * wrapped with the converter.
 */
using System;
using System.Linq;
using System.Threading;
using ERPConnect;
using Wellano.Common;
using Wellano.Extractors.Common;
using Wellano.Logging;

namespace Wellano.Extractors.Table
{
    /// <summary>
    /// <para>This class calls a function module as specified through the <paramref name="tableFunction"/> parameter in its constructor.
    /// The function module is expected to provide the same signature as the standard function module RFC_READ_TABLE, which means that it should provide the parameters
    /// OPTIONS, ROWCOUNT, ROWSKIPS, QUERY_TABLE and DELIMITER, the tables DATA and FIELDS and the exceptions NOT_AUTHORIZED and DATA_BUFFER_EXCEEDED.</para>
    /// <para>Besides providing the same signature as RFC_READ_TABLE, the data table must be structured the same way as well, meaning that it must have exactly one field with a length of &gt;= 1.</para>
    /// <para>Other function modules that offer a signature compatible to RFC_READ_TABLE include Z_AW_RFC_READ_TABLE, Z_XTRACT_IS_TABLE and /SAPDS/RFC_READ_TABLE.</para>
    /// </summary>
    internal sealed class RfcReadTableExtractor
        : ExtractorBase<TableExtractionDefinition>
    {
        /// <summary>
        /// Owns the RFCFunction and applies the field selection and WHERE clause to it; the same
        /// instance is executed again for every package.
        /// </summary>
        private readonly RfcReadTableBaseFunction tableFunction;
        /// <summary>
        /// Set only when AdjustsCurrencyDecimals is true; otherwise it stays null and is never
        /// read.
        /// </summary>
        private CurrencyConverter currencyConverter;
        protected override string LogSource => nameof(RfcReadTableExtractor);

        internal RfcReadTableExtractor(R3Connection connection, TableExtractionDefinition definition, RfcReadTableBaseFunction tableFunction)
            : base(connection, definition)
        {
            this.tableFunction = tableFunction ?? throw new ArgumentNullException(nameof(tableFunction));
        }

        /// <summary>
        /// Called only after the first package when metadata updates are requested, because the
        /// FIELDS table is filled by the call. With no field list yet, it builds one from every
        /// FIELDS row in the returned order. Otherwise it only updates existing fields whose
        /// trimmed FIELDNAME matches; unmatched RFC rows are ignored.
        /// </summary>
        private void GetFields(RFCFunction readTableFunction)
        {
            var fieldsTable = readTableFunction.Tables["FIELDS"];

            var rfcFields = fieldsTable.Rows;
            int fieldsCount = rfcFields.Count;

            var table = Definition.GetSingleTable();

            var fields = table.Fields;
            if (fields == null)
            {
                fields = new NamedList<TableField>(fieldsCount);
                for (int i = 0; fieldsCount > i; ++i)
                {
                    var field = new TableField(table);
                    field.UpdateFromRfcDbFld(rfcFields[i]);
                    fields.Add(field);
                }
                table.Fields = fields;
            }
            else
            {
                for (int ri = 0; fieldsCount > ri; ++ri)
                {
                    if (fields.TryGetIndex(Convert.ToString(rfcFields[ri]["FIELDNAME"]).Trim(), out int fi))
                    {
                        fields[fi].UpdateFromRfcDbFld(rfcFields[ri]);
                    }
                }
            }
        }

        /// <summary>
        /// The converter works on the selected fields only, so indexes match the result columns. A
        /// reference field counts only if it belongs to the same table and is itself selected. For
        /// example, if the currency key is selected at position 3, the resolver returns 3; if it is
        /// not selected, it returns null.
        /// </summary>
        private void InitializeCurrencyConversion()
        {
            Log(LogLevel.Info, $"Initializing currency conversion");

            var table = Definition.GetSingleTable();
            var fields = new NamedList<TableField>(table.GetSelectedFields());

            currencyConverter = CurrencyConverter.Create(
                Connection,
                fields,
                field => field.ShouldConvertCurrency,
                field =>
                {
                    if (field.ReferenceTableName != table.Name)
                    {
                        return null;
                    }

                    return fields.TryGetIndex(field.ReferenceFieldName, out int index) ? (int?)index : null;
                },
                RunLogger
            );
        }

        protected override void Run(Action<IResultTable> processResult, CancellationToken cancellationToken)
        {
            var readTableFunction = tableFunction.RfcFunction;
            Log(LogLevel.Info, $"Starting extraction - using function module {readTableFunction.Name}");

            var connection = Connection;
            var sapEncoding = connection.SAPEncodingInfo;
            // Only an NWRFC connection to a big-endian SAP encoding needs the field selection and
            // WHERE clause applied again before each later package.
            bool isDataEndianSwapped = ClientProtocol.NWRFC == connection.Protocol && sapEncoding.IsBigEndian;

            var definition = Definition;
            // This is only a warning; the extraction still runs in the foreground.
            if (definition.RunInBackgroundJob)
            {
                Log(LogLevel.Warning, $"Selected function module does not support running the extraction in background jobs");
            }

            if (definition.AdjustsCurrencyDecimals)
            {
                InitializeCurrencyConversion();
            }

            string tableName = definition.GetSingleTable().Name;
            Log(LogLevel.Info, $"Extracting table {tableName}");

            int rowLimit = definition.RowLimit;
            int rowOffset = definition.RowOffset;
            int rowsPerPackage = definition.RowsPerPackage;
            string orderByClause = definition.OrderByClause;

            var readTableParams = readTableFunction.Exports;
            var readTableTables = readTableFunction.Tables;

            var readSources = readTableParams["QUERY_TABLE"];
            readSources.ParamValue = tableName;

            // ORDERBY is set only if the function exposes it; otherwise the order-by clause is
            // silently ignored.
            if (!string.IsNullOrEmpty(orderByClause) && readTableParams.Contains("ORDERBY"))
            {
                readTableParams["ORDERBY"].ParamValue = orderByClause;
            }

            var rowLimitParam = readTableParams["ROWCOUNT"];
            var rowOffsetParam = readTableParams["ROWSKIPS"];

            // The package size takes priority over the total limit. Example: 1000 per package with
            // limit 2500 gives 1000 per call. With the package size at 0 and limit 2500, a single
            // call asks for 2500 rows.
            rowLimitParam.ParamValue = 0 != rowsPerPackage ? rowsPerPackage : rowLimit;
            tableFunction.UpdatesMetadata = definition.UpdatesMetadata;
            tableFunction.SelectFields(definition.GetSingleTable().GetSelectedFields());

            string whereClause = definition.WhereClause;
            Log(LogLevel.Debug, string.IsNullOrEmpty(whereClause) ? (FormattableString)$"WHERE clause is empty" : $"WHERE {whereClause}");
            tableFunction.SetWhereClause(whereClause);

            // This check happens after the function is configured but before any call, so an
            // invalid selection never reaches SAP.
            if (definition.GetSingleTable().GetSelectedFields().Any(f => f.ConversionRoutineEnabled))
            {
                throw new InvalidOperationException("This function module doesn't support conversion routines. Please use Z_THEO_READ_TABLE.");
            }

            int totalRowCount = 0;
            int pkgIndex = 0;
            RfcReadTableResult packagesTemplateResult = null;
            if (0 != rowLimit)
            {
                Log(LogLevel.Warning, $"Extraction is limited to {rowLimit:N0} rows in total");
            }
            if (0 == rowsPerPackage)
            {
                Log(LogLevel.Debug, $"Rows per package not set");
            }
            for (;;)
            {
                // The limit is enforced per package only when both values are set. Trace with
                // limit 2500 and package size 1000: calls ask for 1000, 1000 and then 500. The
                // short last package ends the loop at the package-size check.
                if (0 != rowLimit && 0 != rowsPerPackage)
                {
                    int remainingRows = rowLimit - totalRowCount;
                    if (0 >= remainingRows)
                    {
                        Log(LogLevel.Warning, $"Reached total limit of {rowLimit:N0} rows (stopping to fetch packages)");
                        break;
                    }
                    if (rowsPerPackage > remainingRows)
                    {
                        rowLimitParam.ParamValue = remainingRows;
                        Log(LogLevel.Warning, $"Reducing package limit to {rowLimitParam.ParamValue:N0} rows (enforcing total limit of {rowLimit:N0} rows)");
                    }
                }

                // Skipping is based on rows actually received. Example: offset 100 after two
                // packages of 1000 gives 2100.
                rowOffsetParam.ParamValue = totalRowCount + rowOffset;

                // need to set columns and where again if we've changed the field lengths for endianness
                if (isDataEndianSwapped && 0 < pkgIndex)
                {
                    tableFunction.SelectFields(definition.GetSingleTable().GetSelectedFields());
                    tableFunction.SetWhereClause(whereClause);
                }

                // check for cancellation here since we can't provide a cancellation token for Execute
                cancellationToken.ThrowIfCancellationRequested();

                Log(LogLevel.Debug, $"Fetching package #{pkgIndex + 1:N0} (limit {rowLimitParam.ParamValue:N0}, skip {rowOffsetParam.ParamValue:N0})");
                try
                {
                    readTableFunction.Execute();
                }
                catch (ABAPProgramException pex)
                {
                    // Only the three named ABAP exceptions are translated; any other is rethrown
                    // unchanged.
                    switch (pex.ABAPException)
                    {
                        case "NOT_AUTHORIZED":
                            throw new NotAuthorizedException($"You are not authorized to read table '{tableName}'. Please contact your SAP administrator.", pex);
                        case "DATA_BUFFER_EXCEEDED":
                            throw new InvalidOperationException("Result is too wide. Please try a different function module or select fewer columns. " +
                                "See online help for details or contact support.", pex);
                        case "TABLE_NOT_AVAILABLE":
                            throw new Exception("Table not found on this system", pex);
                        default:
                            throw;
                    }
                }
                catch (ABAPRuntimeException rex) when (rex.Description?.Contains("ASSIGN") ?? false)
                {
                    throw new InvalidOperationException("Function module crashed. Try a different function module or deselect some columns (e. g. FLTP). " +
                        "See transaction ST22 and online help for details or contact support.", rex);
                }

                if (0 == pkgIndex && definition.UpdatesMetadata)
                {
                    GetFields(readTableFunction);
                }

                string outTableName = tableFunction.OutTableName;
                var packageRows = readTableTables[outTableName].Rows;
                int rowCount = packageRows.Count;

                // An empty package ends the loop, for example when the offset lies past the last
                // row or a full final package happened to end exactly at the table's end.
                if (0 == rowCount)
                {
                    Log(LogLevel.Debug, $"No more data available");
                    break;
                }

                Log(LogLevel.Debug, $"Received package #{pkgIndex + 1:N0} ({rowCount:N0} rows)");

                // The column layout is parsed from FIELDS once, on the first non-empty package,
                // and reused for all later packages. Each package gets its own shallow copy, so
                // row selection is not shared between packages.
                if (null == packagesTemplateResult)
                {
                    packagesTemplateResult = new RfcReadTableResult(readTableTables["FIELDS"], sapEncoding.GetEncoding());
                }

                var tableResult = packagesTemplateResult.ShallowCopy();

                // note: we don't copy the RFC rows which could help to safe some memory, but it would also prohibit
                // fetching the next package (since the RFC library is clearning the table afterwards)
                tableResult.SetRfcRows(packageRows);

                // The callback runs synchronously and must finish reading before it returns, since
                // the rows are cleared before the next call.
                processResult(!definition.AdjustsCurrencyDecimals ? (IResultTable)tableResult : CurrencyConverter.WrapResult(currencyConverter, tableResult));

                totalRowCount += rowCount;

                // A full package means more rows may follow. A shorter package, or any package
                // when the package size is 0, is treated as the last one.
                if (0 != rowsPerPackage && rowsPerPackage <= rowCount)
                {
                    // forget about current rows and make room for new ones
                    readTableTables[outTableName].NewRows();
                    ++pkgIndex;
                    continue;
                }
                else
                {
                    Log(LogLevel.Debug, $"This was the last package");
                }

                // this is the last package
                break;
            }

            Log(LogLevel.Info, $"Extraction finished - received {totalRowCount:N0} rows in total");
        }
    }
}
