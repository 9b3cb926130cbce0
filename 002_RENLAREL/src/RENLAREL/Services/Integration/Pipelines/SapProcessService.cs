/*
 * Runs one SAP pipeline step: it loads the step's SAP data source, runs a control query, and
 * copies rows of an SAP table into a SQL target table in chunks, surrounded by optional PreSql and
 * PostSql scripts. ExtractSapData picks a per-row or a single extraction path depending on whether
 * the filter expression's {FIELD} placeholders can be filled from the control query rows. Each
 * chunk arrives through a callback that, under cultures without a dot decimal separator, retypes
 * numeric columns from the SAP metadata before bulk copying. The row counter, skip flag and
 * metadata are instance fields shared by these methods.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using RENLAREL.Exceptions;
using RENLAREL.Models;
using RENLAREL.Models.Integration.DataSources;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Models.Integration.Sap;
using RENLAREL.Models.Integration.StepDetails;
using RENLAREL.Services.Integration.DataSources;
using Serilog;
using System.Data;
using System.Globalization;

namespace RENLAREL.Services.Integration.Pipelines
{
    /// <summary>
    /// Step service typed on SapStepDetails; the inherited _stepDetails, _connectionCredentials,
    /// _executionTimeoutInSec and _cancellationTokenSource fields are read throughout and are not
    /// declared here.
    /// </summary>
    public class SapProcessService : PipelineStepServiceBase<SapStepDetails>
    {
        private readonly ISapService _sapService;
        private readonly IMsSqlService _msSqlService;
        private readonly IClusterConnector _clusterConnector;
        private readonly IDataSourceResolver _dataSourceResolver;
        private readonly IDataSourceService _dataSourceService;

        /// <summary>
        /// Name of the column that tags every copied row with the step's data source; it is added
        /// to a chunk when missing and is always mapped in the bulk copy.
        /// </summary>
        private const string DataSourceIDColumnName = "DataSourceID";

        /// <summary>
        /// Running total across all chunks and all control query iterations; increased only in
        /// LoadAndTransformDataToTargetTable and reported once extraction ends.
        /// </summary>
        private int _totalExtractedRows = 0;
        /// <summary>
        /// Set as a side effect of building any skip warning message; it turns the step's final
        /// status from "Success" into "Warning".
        /// </summary>
        private bool _oneOfSapExecutionTaskHasBeenSkipped = false;
        /// <summary>
        /// Field metadata for the extracted SAP fields, refilled in StartStep and read by
        /// PreprocessDataTable when numeric columns must be retyped.
        /// </summary>
        private List<SapFieldInfo> _sapTableMetadata = new List<SapFieldInfo>();

        public SapProcessService(ISapService sapService,
            IMsSqlService msSqlService,
            IClusterConnector clusterConnector,
            IDataSourceResolver dataSourceResolver,
            IDataSourceService dataSourceService,
            IPipelineLogService pipelineLogService,
            IPipelineStepLogService pipelineStepLogService,
            IUserPreferenceService userPreferenceService) : base(pipelineLogService, pipelineStepLogService, userPreferenceService)
        {
            _sapService = sapService;
            _msSqlService = msSqlService;
            _clusterConnector = clusterConnector;
            _dataSourceResolver = dataSourceResolver;
            _dataSourceService = dataSourceService;
        }

        public override async Task<PipelineExecutionResult> StartStep(PipelineStep step, ConnectionCredentials connectionCredentials, string executionID, CancellationTokenSource cancellationTokenSource)
        {
            // The base call runs first, before any of the inherited step fields used below are
            // read.
            var executionResult = await base.StartStep(step, connectionCredentials, executionID, cancellationTokenSource);

            var dataSource = await _dataSourceService.GetDataSource(_connectionCredentials, _stepDetails.DataSourceID);
            var resolvedSapDataSource = await _dataSourceResolver.ResolveDataSource(connectionCredentials, dataSource);
            // The resolved source must be a SapDirectDataSource; any other resolved type makes
            // this cast throw an InvalidCastException.
            var sapDataSource = (SapDirectDataSource)resolvedSapDataSource;

            // The control query runs before extraction because its result rows supply the values
            // for the {FIELD} placeholders in PreSql, PostSql and the filter expression.
            var controlQueryResult = await _sapService.ExecuteControlQuery(_connectionCredentials, _stepDetails.ControlQuery, _stepDetails.DataSourceID, cancellationTokenSource.Token, _executionTimeoutInSec);
            // The list is replaced rather than appended to, so metadata from an earlier run on the
            // same instance is not mixed in.
            _sapTableMetadata = new List<SapFieldInfo>();
            _sapTableMetadata.AddRange(sapDataSource.GetSapTableMetadata(_stepDetails.SourceTable, _stepDetails.SapExtractionTable.Fields));

            executionResult.ExecutionStatus = await ExtractSapData(sapDataSource, controlQueryResult);

            return executionResult;
        }

        private async Task<string> ExtractSapData(SapDirectDataSource sapDataSource, IReadOnlyCollection<IDictionary<string, object>> controlQueryResult)
        {
            // Placeholders are checked against the first control row only, so a script counts as
            // unreplaceable when the control result is empty, or when any of its placeholders is
            // missing from that row.
            await ThrowIfCancellationRequested();

            var filterExpr = _stepDetails.FilterExpr;

            var preSqlFilterFields = _sapService.GetFilterFieldsFromScript(_stepDetails.PreSql);
            var postSqlFilterFields = _sapService.GetFilterFieldsFromScript(_stepDetails.PostSql);
            var filterExprFilterFields = _sapService.GetFilterFieldsFromScript(filterExpr);

            var preSqlCannotBeExecuted = ScriptContainsFilterFieldsPlaceholdersWhichCannotBeReplaced(controlQueryResult, preSqlFilterFields);
            var postSqlCannotBeExecuted = ScriptContainsFilterFieldsPlaceholdersWhichCannotBeReplaced(controlQueryResult, postSqlFilterFields);
            var extractionFilterExprCannotBeExecuted = ScriptContainsFilterFieldsPlaceholdersWhichCannotBeReplaced(controlQueryResult, filterExprFilterFields);

            // True only when all three inputs are unreplaceable; it only posts the explanatory log
            // below, and the extraction methods re-check each flag and skip the affected parts
            // themselves.
            var shouldTerminateExecution = preSqlCannotBeExecuted && postSqlCannotBeExecuted && extractionFilterExprCannotBeExecuted;

            // Truncation happens before the skip check, so the target table is emptied even when
            // nothing will be extracted afterwards.
            await TruncateTargetTable(_stepDetails.TargetTable);

            if (shouldTerminateExecution)
            {
                await PostPipelineStepLog("PreSql, PostSql and Filter Expression contains field placeholders which couldn't be found in the Control Query result. Skipping the Sap Extraction process.\n\n" +
                    "Make sure that names of the field placeholders inside these inputs matches the column names from Control Query result (comparison is case sensitive).\n\n" +
                    "It is also possible that Control Query result was empty or invalid.");
            }

            // Example: FilterExpr "BUKRS = '{BUKRS}'" and a control query returning 3 rows with
            // column BUKRS give true, so three separate SAP extractions run, one per row.
            var shouldExecuteSqlScriptMulitpleTimes = ShouldExecuteScriptMulitpleTimes(filterExpr, controlQueryResult, filterExprFilterFields);

            if (shouldExecuteSqlScriptMulitpleTimes)
            {
                await ExtractTableDataMultipleTimes(sapDataSource, filterExpr, controlQueryResult, filterExprFilterFields);
            }
            else
            {
                await ExtractTableDataOnce(sapDataSource, filterExpr, controlQueryResult, filterExprFilterFields);
            }

            await PostPipelineStepLog($"Exporting SAP data finished. Exported rows: {_totalExtractedRows}");

            // "Warning" means at least one script or the extraction was skipped because of
            // unreplaceable placeholders; errors surface as exceptions instead.
            return _oneOfSapExecutionTaskHasBeenSkipped ? "Warning" : "Success";
        }

        private async Task ExtractTableDataMultipleTimes(SapDirectDataSource sapDataSource,
            string filterExpr,
            IReadOnlyCollection<IDictionary<string, object>> controlQueryResult,
            List<string> filterExprFilterFields)
        {
            // Placeholder analysis is repeated here for PreSql and PostSql, because each script
            // decides on its own whether it runs once or once per control row.
            var preSqlFilterFields = _sapService.GetFilterFieldsFromScript(_stepDetails.PreSql);
            var postSqlFilterFields = _sapService.GetFilterFieldsFromScript(_stepDetails.PostSql);

            var preSqlCannotBeExecuted = ScriptContainsFilterFieldsPlaceholdersWhichCannotBeReplaced(controlQueryResult, preSqlFilterFields);
            var postSqlCannotBeExecuted = ScriptContainsFilterFieldsPlaceholdersWhichCannotBeReplaced(controlQueryResult, postSqlFilterFields);
            var extractionFilterExprCannotBeExecuted = ScriptContainsFilterFieldsPlaceholdersWhichCannotBeReplaced(controlQueryResult, filterExprFilterFields);

            var shouldExecutePreSqlMultipleTimes = ShouldExecuteScriptMulitpleTimes(_stepDetails.PreSql, controlQueryResult, preSqlFilterFields);
            var shouldExecutePostSqlMultipleTimes = ShouldExecuteScriptMulitpleTimes(_stepDetails.PostSql, controlQueryResult, postSqlFilterFields);

            // PreSql has three outcomes: skipped with a warning, run once before the loop, or run
            // per row inside the loop.
            if (preSqlCannotBeExecuted)
            {
                await PostPipelineStepLog(GetSkipExecutionWarningMessage("PreSql"), PipelineStepLogLevel.WARNING);
            }
            else if (!shouldExecutePreSqlMultipleTimes)
            {
                await ExecutePreSql(_stepDetails.PreSql);
            }

            if (extractionFilterExprCannotBeExecuted)
            {
                await PostPipelineStepLog(GetSkipExtractionExecutionMessage(), PipelineStepLogLevel.WARNING);
            }
            else
            {
                await PostPipelineStepLog($"Control query returned {controlQueryResult.Count} rows which results in {controlQueryResult.Count} separate SAP export commands", PipelineStepLogLevel.DEBUG);
            }

            // Each control row runs its own PreSql, extraction and PostSql in that order, so
            // per-row scripts wrap their own chunk loads.
            var iterationCount = controlQueryResult.Count;
            foreach (var (row, index) in controlQueryResult.Select((value, i) => (value, i)))
            {
                var currentIteration = index + 1;

                await ThrowIfCancellationRequested();

                if (!preSqlCannotBeExecuted && shouldExecutePreSqlMultipleTimes)
                {
                    // Example: PreSql "DELETE FROM T WHERE BUKRS = '{BUKRS}'" with row value 1000
                    // becomes "DELETE FROM T WHERE BUKRS = '1000'".
                    var preSqlConditionWithValues = ReplaceFieldPlaceholdersWithControlQueryRowValues(_stepDetails.PreSql, row, preSqlFilterFields);
                
                    await ExecutePreSql(preSqlConditionWithValues, currentIteration, iterationCount);
                }

                if (!extractionFilterExprCannotBeExecuted)
                {
                    var whereClause = ReplaceFieldPlaceholdersWithControlQueryRowValues(filterExpr, row, filterExprFilterFields);

                    await AppendExtractingDataMessageToLog(whereClause, currentIteration, iterationCount);

                    // Runs synchronously and calls LoadAndTransformDataToTargetTable once per
                    // received chunk of at most ChunkSize rows.
                    sapDataSource.ExtractTableDataInChunks(
                        _stepDetails.SourceTable,
                        whereClause,
                        _stepDetails.SapExtractionTable,
                        LoadAndTransformDataToTargetTable,
                        _stepDetails.ChunkSize);
                }

                if (!postSqlCannotBeExecuted && shouldExecutePostSqlMultipleTimes)
                {
                    var postSqlConditionWithValues = ReplaceFieldPlaceholdersWithControlQueryRowValues(_stepDetails.PostSql, row, postSqlFilterFields);
                    await ExecutePostSql(postSqlConditionWithValues, currentIteration, iterationCount);
                }
            }

            // A once-only PostSql runs after all iterations, which mirrors the once-only PreSql
            // placed before the loop.
            if (postSqlCannotBeExecuted)
            {
                await PostPipelineStepLog(GetSkipExecutionWarningMessage("PostSql"), PipelineStepLogLevel.WARNING);
            }
            else if (!shouldExecutePostSqlMultipleTimes)
            {
                await ExecutePostSql(_stepDetails.PostSql);
            }            
        }

        private async Task ExtractTableDataOnce(SapDirectDataSource sapDataSource,
            string filterExpr,
            IReadOnlyCollection<IDictionary<string, object>> controlQueryResult,
            List<string> filterExprFilterFields)
        {
            // The filter is used verbatim, because any filter with placeholders found in the first
            // control row takes the per-row path instead.
            string whereClause = filterExpr;

            var extractionFilterExprCannotBeExecuted = ScriptContainsFilterFieldsPlaceholdersWhichCannotBeReplaced(controlQueryResult, filterExprFilterFields);

            // ExecuteNonQueryAsync decides on its own whether PreSql runs once or per control row,
            // and it returns quietly when the script is blank.
            await ExecuteNonQueryAsync(_stepDetails.PreSql, "PreSql", controlQueryResult, _executionTimeoutInSec);

            if (extractionFilterExprCannotBeExecuted)
            {
                await PostPipelineStepLog(GetSkipExtractionExecutionMessage(), PipelineStepLogLevel.WARNING);
            }
            else
            {
                await PostPipelineStepLog("Exporting SAP data");

                await AppendExtractingDataMessageToLog(whereClause);

                sapDataSource.ExtractTableDataInChunks(
                    _stepDetails.SourceTable,
                    whereClause,
                    _stepDetails.SapExtractionTable,
                    LoadAndTransformDataToTargetTable,
                    _stepDetails.ChunkSize);
            }

            // PostSql runs even when the extraction above was skipped, unless its own placeholders
            // cannot be replaced.
            await ExecuteNonQueryAsync(_stepDetails.PostSql, "PostSql", controlQueryResult, _executionTimeoutInSec);
        }

        /// <summary>
        /// Synchronous callback invoked by the SAP data source per chunk, so the async cancellation
        /// check is blocked on rather than awaited; a cancellation stops extraction by throwing out
        /// of the callback.
        /// </summary>
        private void LoadAndTransformDataToTargetTable(ERPConnect.Utils.ReadTable read, DataTable dataTable)
        {
            ThrowIfCancellationRequested().GetAwaiter().GetResult();

            var targetTableName = _stepDetails.TargetTable;
            var extractionFields = _stepDetails.SapExtractionTable.Fields;

            // When no conversion is needed the original chunk table is returned, so this using
            // then disposes the chunk table passed in.
            using (var preprocessedDataTable = PreprocessDataTable(dataTable))
            {
                var rowsCopied = BulkCopySapDataToTargetTable(preprocessedDataTable, targetTableName, extractionFields, _executionTimeoutInSec);

                _totalExtractedRows += rowsCopied;

                // The log task is started but not awaited, so the next chunk does not wait for the
                // log to be written.
                PostPipelineStepLog($"Received SAP data chunk. Current row count: {_totalExtractedRows}", PipelineStepLogLevel.DEBUG).WaitAsync(_cancellationTokenSource.Token);
                ThrowIfCancellationRequested().GetAwaiter().GetResult();
            }
        }

        private int BulkCopySapDataToTargetTable(DataTable dataTable, string targetTableName, List<SapExtractionTableField> extractionFields, int bulkCopyTimeout)
        {
            try
            {
                // Opens a new connection for every chunk, built from the cluster connection string
                // for the current credentials.
                using (var cn = _msSqlService.CreateSqlConnection(_clusterConnector.GetConnectionString(_connectionCredentials)))
                {
                    cn.Open();

                    // TableLock takes a bulk update lock on the target for the copy;
                    // BulkCopyTimeout is in seconds and 0 would mean no limit.
                    using var bulkCopy = new SqlBulkCopy(cn, SqlBulkCopyOptions.TableLock, null)
                    {
                        DestinationTableName = targetTableName,
                        BulkCopyTimeout = bulkCopyTimeout
                    };

                    if (!dataTable.Columns.Contains(DataSourceIDColumnName))
                    {
                        // A column added with a DefaultValue fills the chunk's rows with the
                        // step's DataSourceID; an existing DataSourceID column is left as it is.
                        var column = new DataColumn(DataSourceIDColumnName)
                        {
                            DefaultValue = _stepDetails.DataSourceID
                        };

                        dataTable.Columns.Add(column);
                    }

                    // Mappings are by name, so only DataSourceID and the configured extraction
                    // fields are copied; each mapped name must exist both in the chunk and in the
                    // target table, or WriteToServer fails.
                    bulkCopy.ColumnMappings.Add(new SqlBulkCopyColumnMapping(DataSourceIDColumnName, DataSourceIDColumnName));

                    foreach (var fieldName in extractionFields.Select(field => field.Name))
                    {
                        bulkCopy.ColumnMappings.Add(new SqlBulkCopyColumnMapping(fieldName, fieldName));
                    }

                    bulkCopy.WriteToServer(dataTable);

                    int rowsCopied = bulkCopy.RowsCopied;

                    return rowsCopied;
                }
            }
            catch(Exception ex)
            {
                var errorMessage = "Error while trying to BulkCopy SAP data to target table, Please consider using 'Z_XTRACT_SAXESS' as the SAP function module.";
                Log.Error(ex, errorMessage);
                // Every failure, including connection and mapping errors, is logged and rethrown
                // as a RenlarelException that keeps the original as inner exception.
                throw new RenlarelException(errorMessage, ex);
            }
        }
        
        /// <summary>
        /// Only the first control row is checked, and at least one placeholder present there is
        /// enough; an empty script or an empty control result gives false.
        /// </summary>
        private static bool ShouldExecuteScriptMulitpleTimes(string script, IReadOnlyCollection<IDictionary<string, object>> controlQueryResult, List<string> filterFields)
        {
            var firstRow = controlQueryResult.FirstOrDefault();
            // Example: placeholders {A} and {B} with a first row holding only A give true here,
            // while the check below reports the script as unreplaceable.
            var shouldExecuteScriptMultipleTimes = !string.IsNullOrEmpty(script) && firstRow != null && filterFields.Any(firstRow.ContainsKey);

            return shouldExecuteScriptMultipleTimes;
        }

        /// <summary>
        /// A script without placeholders is never unreplaceable, even if the control result is
        /// empty.
        /// </summary>
        private static bool ScriptContainsFilterFieldsPlaceholdersWhichCannotBeReplaced(IReadOnlyCollection<IDictionary<string, object>> controlQueryResult, List<string> filterFields)
        {
            var firstRow = controlQueryResult.FirstOrDefault();
            // The first row decides for all rows; a missing column in a later row is not caught
            // here and leaves that placeholder unreplaced during substitution.
            var cannotReplaceFieldPlaceholders = filterFields.Count > 0 && (firstRow == null || firstRow.Count <= 0 || !filterFields.All(firstRow.ContainsKey));

            return cannotReplaceFieldPlaceholders;
        }

        /// <summary>
        /// Replaces each "{FIELD}" with the row's value formatted by ToString, so numbers and dates
        /// follow the current culture; a placeholder whose field is absent from the row stays in
        /// the script.
        /// </summary>
        private static string ReplaceFieldPlaceholdersWithControlQueryRowValues(string script, IDictionary<string, object> controlQueryRow, List<string> filterFields)
        {
            var scriptWithValues = script;
            foreach (var filterField in filterFields)
            {
                // The tripled braces produce literal braces, so field BUKRS yields the placeholder
                // text "{BUKRS}".
                var fieldPlaceholder = $"{{{filterField}}}";
                if (controlQueryRow.TryGetValue(filterField, out var value))
                {
                    scriptWithValues = scriptWithValues.Replace(fieldPlaceholder, value.ToString());
                }
            }

            return scriptWithValues;
        }

        private async Task TruncateTargetTable(string targetTable)
        {
            // Truncation needs both the step option and a non-empty table name; otherwise the call
            // does nothing and logs nothing.
            if (_stepDetails.TruncateTargetTable && !string.IsNullOrEmpty(targetTable))
            {                
                await _clusterConnector.TruncateTable(_connectionCredentials, targetTable, _cancellationTokenSource.Token);
                
                await PostPipelineStepLog($"Emptied target table {targetTable}", PipelineStepLogLevel.DEBUG);
            }
        }

        /// <summary>
        /// Runs PreSql or PostSql for the single-extraction path: blank scripts are ignored,
        /// unreplaceable ones are skipped with a warning, and the rest run once or once per control
        /// row.
        /// </summary>
        private async Task ExecuteNonQueryAsync(string operation, string operationName, IReadOnlyCollection<IDictionary<string, object>> controlQueryResult, int commandTimeout)
        {
            if (string.IsNullOrWhiteSpace(operation))
            {
                return;
            }

            var filterFields= _sapService.GetFilterFieldsFromScript(operation);
            var cannotReplaceFieldPlaceholders = ScriptContainsFilterFieldsPlaceholdersWhichCannotBeReplaced(controlQueryResult, filterFields);

            if (cannotReplaceFieldPlaceholders)
            {
                await PostPipelineStepLog(GetSkipExecutionWarningMessage(operationName), PipelineStepLogLevel.WARNING);

                return;
            }

            await ThrowIfCancellationRequested();
            // Routes SQL server info messages, such as PRINT output, into the step log before the
            // script runs.
            _clusterConnector.SetSqlInfoMessageHandler(async e => await PostPipelineStepLog(e));

            bool shouldExecuteScriptMulitpleTimes = ShouldExecuteScriptMulitpleTimes(operation, controlQueryResult, filterFields);

            if (shouldExecuteScriptMulitpleTimes)
            {
                await PostPipelineStepLog($"Executing '{operationName}' '{controlQueryResult.Count}' time(s) for each control query result row.", PipelineStepLogLevel.DEBUG);

                var iterationCount = controlQueryResult.Count;
                foreach (var (row, index) in controlQueryResult.Select((value, i) => (value, i)))
                {
                    var currentIteration = index + 1;
                    await ThrowIfCancellationRequested();
                    
                    // Each iteration substitutes from the untouched script, so one row's values
                    // never leak into the next iteration's text.
                    var operationWithDynamicValues = ReplaceFieldPlaceholdersWithControlQueryRowValues(operation, row, filterFields);

                    await AppendExecutingOperationMessageToLog(operationName, currentIteration, iterationCount);
                    await _clusterConnector.ExecuteNonQueryAsync(_connectionCredentials, operationWithDynamicValues, commandTimeout, _cancellationTokenSource.Token);
                }
            }
            else
            {
                await AppendExecutingOperationMessageToLog(operationName);
                await _clusterConnector.ExecuteNonQueryAsync(_connectionCredentials, operation, commandTimeout, _cancellationTokenSource.Token);
            }

            // A final check after the last statement lets a cancellation raised during execution
            // stop the step before extraction or completion continues.
            await ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Shared runner for the per-row extraction path's PreSql and PostSql; it logs any failure
        /// with the script name and rethrows it with its original stack trace.
        /// </summary>
        private async Task ExecuteSqlScript(string sqlScript, string scriptName, long? currentIteration = null, long? iterationCount = null)
        {
            if (string.IsNullOrWhiteSpace(sqlScript))
            {
                return;
            }

            _clusterConnector.SetSqlInfoMessageHandler(async e => await PostPipelineStepLog(e));

            await AppendExecutingOperationMessageToLog(scriptName, currentIteration, iterationCount);

            try
            {
                await _clusterConnector.ExecuteNonQueryAsync(_connectionCredentials, sqlScript, _executionTimeoutInSec, _cancellationTokenSource.Token);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error while executing {ScriptName} in the SAP step: ", scriptName);
                throw;
            }
        }

        private async Task ExecutePreSql(string preSqlScript, long? currentIteration = null, long? iterationCount = null)
        {
            await ExecuteSqlScript(preSqlScript, "PreSql", currentIteration, iterationCount);
            // The finished message is posted even when the script was blank and ExecuteSqlScript
            // returned without running anything.
            await PostPipelineStepLog("PreSQL script execution has finished", PipelineStepLogLevel.DEBUG);
        }

        private async Task ExecutePostSql(string postSqlScript, long? currentIteration = null, long? iterationCount = null)
        {
            await ExecuteSqlScript(postSqlScript, "PostSql", currentIteration, iterationCount);
            await PostPipelineStepLog("PostSQL script execution has finished", PipelineStepLogLevel.DEBUG);
        }

        /// <summary>
        /// Building the message also sets the skip flag, so every warning built here makes the step
        /// end with "Warning".
        /// </summary>
        private string GetSkipExecutionWarningMessage(string operationName, string skipExecutionProcessName = null)
        {
            _oneOfSapExecutionTaskHasBeenSkipped = true;
            return $"{operationName} contains field placeholders which couldn't be found in the Control Query result. Skipping the {skipExecutionProcessName ?? operationName} execution process.";
        }

        private string GetSkipExtractionExecutionMessage()
        {
            // Produces "Filter Expression contains field placeholders ... Skipping the Extraction
            // execution process."
            return GetSkipExecutionWarningMessage("Filter Expression", "Extraction");
        }

        private async Task AppendExecutingOperationMessageToLog(string operationName, long? currentIteration = null, long? iterationCount = null)
        {
            await PostPipelineStepLog($"Executing '{operationName}' {GetIterationCountMessage(currentIteration, iterationCount)}", PipelineStepLogLevel.DEBUG);
        }

        private async Task AppendExtractingDataMessageToLog(string whereClause, long? currentIteration = null, long? iterationCount = null)
        {
            // An empty filter gives a message ending in ": " with no Where part.
            string whereClauseMessage = !string.IsNullOrEmpty(whereClause) ? $" Where: \"{whereClause}\"" : ": ";
            string executingExtractionMessage = $"Exporting SAP data {GetIterationCountMessage(currentIteration, iterationCount)}{whereClauseMessage}";

            await PostPipelineStepLog(executingExtractionMessage, PipelineStepLogLevel.DEBUG);
        }

        /// <summary>
        /// Missing values default to 1, so a single run is logged as "(1/1)" and the third of five
        /// iterations as "(3/5)".
        /// </summary>
        private static string GetIterationCountMessage(long? currentIteration = null, long? iterationCount = null)
        {
            const int iterationStartValue = 1;

            return $"({currentIteration ?? iterationStartValue}/{iterationCount ?? iterationStartValue})";
        }

        /// <summary>
        /// Conversion is needed only when the current culture's decimal separator isn't ".", for
        /// example "," under German culture; otherwise the chunk is returned unchanged.
        /// </summary>
        public DataTable PreprocessDataTable(DataTable dataTable)
        {
            var isDecimalSeparatorDot = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator == ".";

            if (isDecimalSeparatorDot)
            {
                return dataTable;
            }

            return ConvertDataTableWithTypedNumericFields(dataTable, _sapTableMetadata);
        }

        /// <summary>
        /// Builds a new table with the same column names and order, typing SAP numeric fields as
        /// long, double or decimal and every other column as string, then copies and parses each
        /// value.
        /// </summary>
        public static DataTable ConvertDataTableWithTypedNumericFields(DataTable originalTable, IReadOnlyCollection<SapFieldInfo> sapFieldInfos)
        {
            ArgumentNullException.ThrowIfNull(originalTable, nameof(originalTable));            

            // Types are compared case-insensitively; a DataType outside this set keeps the column
            // as string.
            var numericTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "DEC", "CURR", "QUAN", "NUM", "FLTP", "INT", "INT1", "INT2", "INT4"
            };

            // Build metadata lookup
            var fieldMap = sapFieldInfos.ToDictionary(f => f.FieldName, StringComparer.OrdinalIgnoreCase);

            // Determine target column types
            var columnTypes = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
            var convertedTable = new DataTable();

            foreach (DataColumn column in originalTable.Columns)
            {
                fieldMap.TryGetValue(column.ColumnName, out var fieldInfo);

                // Example: INT4 gives long, FLTP gives double, DEC with 0 decimals gives long, and
                // CURR with 2 decimals gives decimal; a column without metadata stays string.
                var type = typeof(string);
                if (fieldInfo != null && numericTypes.Contains(fieldInfo.DataType))
                {
                    if (fieldInfo.DataType.StartsWith("INT", StringComparison.OrdinalIgnoreCase))
                        type = typeof(long);
                    else if (fieldInfo.DataType == "FLTP")
                        type = typeof(double);
                    else if (fieldInfo.Decimals == 0)
                        type = typeof(long);
                    else
                        type = typeof(decimal);
                }

                columnTypes[column.ColumnName] = type;
                convertedTable.Columns.Add(column.ColumnName, type);
            }

            // Populate rows with converted values
            foreach (DataRow row in originalTable.Rows)
            {
                var newRow = convertedTable.NewRow();

                foreach (DataColumn column in originalTable.Columns)
                {
                    string colName = column.ColumnName;
                    var targetType = columnTypes[colName];
                    var rawValue = row[colName];

                    // Nulls pass through as DBNull whatever the target type, so empty numeric
                    // values never reach parsing.
                    if (rawValue is DBNull || rawValue == null)
                    {
                        newRow[colName] = DBNull.Value;
                        continue;
                    }

                    if (targetType == typeof(string))
                    {
                        newRow[colName] = rawValue.ToString();
                        continue;
                    }

                    // Numeric field processing
                    var strValue = Convert.ToString(rawValue, CultureInfo.InvariantCulture);

                    if (!fieldMap.TryGetValue(colName, out var fieldInfo))
                    {
                        newRow[colName] = DBNull.Value;
                        continue;
                    }

                    object parsedValue = DBNull.Value;

                    try
                    {
                        // NumberStyles.Any also accepts signs, currency symbols and thousands
                        // separators, so "1,234.5" parses as 1234.5 for a decimal column.
                        if (targetType == typeof(long) && long.TryParse(strValue, NumberStyles.Any, CultureInfo.InvariantCulture, out var intVal))
                        {
                            parsedValue = intVal;
                        }
                        else if (targetType == typeof(double) && double.TryParse(strValue, NumberStyles.Any, CultureInfo.InvariantCulture, out var doubleVal))
                        {
                            parsedValue = doubleVal;
                        }
                        else if (targetType == typeof(decimal) && decimal.TryParse(strValue, NumberStyles.Any, CultureInfo.InvariantCulture, out var decVal))
                        {
                            // Rounds to the field's declared decimals, e.g. 3.14159 with 2
                            // decimals becomes 3.14; Math.Round on decimals uses
                            // round-half-to-even by default.
                            parsedValue = Math.Round(decVal, fieldInfo.Decimals); // Round based on metadata
                        }
                    }
                    catch(Exception ex)
                    {
                        var errorMessage = $"Error while parsing '{strValue}' to numeric value, Please consider using 'Z_XTRACT_SAXESS' as the SAP function module.";
                        Log.Error(ex, errorMessage);
                        throw new RenlarelException(errorMessage, ex);
                    }

                    // A non-null value that fails to parse for its column type ends the whole
                    // chunk with an exception instead of being stored as null.
                    if (parsedValue == DBNull.Value)
                    {
                        var errorMessage = $"Couldn't parse '{strValue}' to numeric value, Please consider using 'Z_XTRACT_SAXESS' as the SAP function module.";
                        Log.Error(errorMessage);
                        throw new RenlarelException(errorMessage);
                    }
                        
                    newRow[colName] = parsedValue;
                }

                convertedTable.Rows.Add(newRow);
            }

            return convertedTable;
        }        
    }
}
