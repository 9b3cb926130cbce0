/*
 * Runs one SAP extraction step of a pipeline. It executes a control query against the cluster,
 * then uses that query's rows to fill `{Field}` placeholders in an optional PreSql script, the SAP
 * filter expression and an optional PostSql script. Each script runs once, or once per
 * control-query row, depending on whether its placeholders match the columns of the first result
 * row. Every chunk that the SAP data source returns is bulk-copied into the target table through
 * the `LoadAndTransformDataToTargetTable` callback, and progress goes to the step log. `StartStep`
 * must run first because it sets the per-run fields that every other method reads. A running row
 * total and a skipped flag, both shared across the methods, decide the final message and status.
 */
using System.Data;
using System.Data.Common;
using ERPConnect.Utils;
using Microsoft.Data.SqlClient;
using RENLAREL.Models;
using RENLAREL.Models.Integration.DataSources;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Models.Integration.Sap;
using RENLAREL.Models.Integration.StepDetails;
using RENLAREL.Services.Integration.DataSources;
using RENLAREL.Services.Integration.Pipelines;
using IDataSourceService = RENLAREL.Services.Integration.DataSources.IDataSourceService;

namespace RENLAREL.Services.Integration.Pipeline;

/// <summary>
/// Pipeline step service for SAP direct extraction. It holds per-run state in fields, so one
/// instance serves one step execution at a time.
/// </summary>
public class SapProcessService : PipelineStepServiceBase, IProcessService
{
    private readonly ISapService _sapService;
    private readonly ISqlService _sqlService;
    private readonly IClusterConnector _clusterConnector;
    private readonly IPipelineStepLogService _pipelineStepLogService;
    private readonly IUserPreferenceService _userPreferenceService;
    private readonly IDataSourceResolver _dataSourceResolver;
    private readonly IDataSourceService _dataSourceService;

    private const string DataSourceIDColumnName = "DataSourceID";

    /// <summary>
    /// Per-run context assigned by `StartStep`. The helpers below read these fields instead of
    /// taking them as parameters.
    /// </summary>
    private string _executionID;
    private PipelineStep _step;
    private SapStepDetails _stepDetails;
    private ConnectionCredentials _connectionCredentials;
    private CancellationTokenSource _cancellationTokenSource;
    /// <summary>
    /// Timeout from the user's integration preference. It is used for the control query, the SQL
    /// scripts and each bulk copy.
    /// </summary>
    private int _executionTimeoutInSec;

    /// <summary>
    /// Accumulated by the chunk callback and reported once extraction ends.
    /// </summary>
    private int _totalExtractedRows;
    /// <summary>
    /// Set as a side effect of `GetSkipExecutionWarningMessage`. Any skipped part turns the final
    /// status into "Skipped" instead of "Finished".
    /// </summary>
    private bool _oneOfSapExecutionTaskHasBeenSkipped;

    public SapProcessService
    (
        ISapService sapService,
        ISqlService sqlService,
        IClusterConnector clusterConnector,
        IDataSourceResolver dataSourceResolver,
        IDataSourceService dataSourceService,
        IPipelineLogService pipelineLogService,
        IPipelineStepLogService pipelineStepLogService,
        IUserPreferenceService userPreferenceService
    ) :  base(pipelineLogService)
    {
        _sapService = sapService;
        _sqlService = sqlService;
        _clusterConnector = clusterConnector;
        _dataSourceResolver = dataSourceResolver;
        _dataSourceService = dataSourceService;
        _pipelineStepLogService = pipelineStepLogService;
        _userPreferenceService = userPreferenceService;
    }

    /// <summary>
    /// Entry point: stores the run context, loads the data source and control query, then delegates
    /// to `ExtractSapData`. Only `ExecutionStatus` is filled on the returned result.
    /// </summary>
    public async Task<PipelineExecutionResult> StartStep(PipelineStep step, ConnectionCredentials connectionCredentials, string executionID, CancellationTokenSource cancellationTokenSource)
    {
        _step = step;
        // The cast requires the step to carry `SapStepDetails`. Any other details type throws
        // `InvalidCastException`.
        _stepDetails = (SapStepDetails)step.StepDetails;
        _executionID = executionID;
        _cancellationTokenSource = cancellationTokenSource;
        _connectionCredentials = connectionCredentials;

        var result = new PipelineExecutionResult();
        _executionTimeoutInSec = _userPreferenceService.GetIntegrationTimeoutInSeconds(_connectionCredentials);

        var dataSource = await _dataSourceService.GetDataSource(_connectionCredentials, _stepDetails.DataSourceID);
        // The resolved data source must be a `SapDirectDataSource`, because the chunked extraction
        // API below is called on that type.
        var sapDataSource = (SapDirectDataSource)_dataSourceResolver.ResolveDataSource(dataSource);

        // Predefined field placeholders are substituted by `_sapService` before the control query
        // is sent to the cluster.
        var controlQueryScript = _sapService.ReplacePredefinedFieldPlaceholdersInsideControlQueryScript
                                                    (_stepDetails.ControlQuery, _stepDetails.DataSourceID);
        // The result is materialised into a list because it is inspected several times. Callers
        // read its first row for column matching, its `Count` for iteration totals, and every row
        // for per-row substitution.
        var controlQueryResult = await _clusterConnector.ExecuteQueryAsync(_connectionCredentials, controlQueryScript, _executionTimeoutInSec).ToListAsync();

        result.ExecutionStatus = await ExtractSapData(sapDataSource, controlQueryResult);

        return result;
    }

    /// <summary>
    /// Decides whether to skip, run once or run per row, and returns the status string "Skipped" or
    /// "Finished".
    /// </summary>
    private async Task<string> ExtractSapData(SapDirectDataSource sapDataSource, List<IDictionary<string, object>> controlQueryResult)
    {
        await ThrowIfCancellationRequested(_connectionCredentials, _executionID, _cancellationTokenSource);

        var filterExpr = _stepDetails.FilterExpr;

        // Placeholder field names are pulled from each of the three inputs separately, since each
        // one is matched against the control query columns on its own.
        var preSqlFilterFields = _sapService.GetFilterFieldsFromScript(_stepDetails.PreSql);
        var postSqlFilterFields = _sapService.GetFilterFieldsFromScript(_stepDetails.PostSql);
        var filterExprFilterFields = _sapService.GetFilterFieldsFromScript(filterExpr);

        var preSqlContainsFieldPlaceholdersWhichCannotBeReplaced = ScriptContainsFilterFieldsPlaceholdersWhichCannotBeReplaced(controlQueryResult, preSqlFilterFields);
        var postSqlContainsFieldPlaceholdersWhichCannotBeReplaced = ScriptContainsFilterFieldsPlaceholdersWhichCannotBeReplaced(controlQueryResult, postSqlFilterFields);
        var extractionFilterExprContainsFieldPlaceholdersWhichCannotBeReplaced = ScriptContainsFilterFieldsPlaceholdersWhichCannotBeReplaced(controlQueryResult, filterExprFilterFields);

        // Terminates only when all three inputs have unmatched placeholders. For example, if
        // PreSql references `{Plant}` but the control query returned no rows while PostSql and the
        // filter have no placeholders, only PreSql is skipped later and extraction still runs.
        var shouldTerminateExecution = preSqlContainsFieldPlaceholdersWhichCannotBeReplaced && postSqlContainsFieldPlaceholdersWhichCannotBeReplaced && extractionFilterExprContainsFieldPlaceholdersWhichCannotBeReplaced;

        // Truncation happens before the skip decision, so the target table is emptied even when
        // the whole extraction is skipped.
        await TruncateTargetTable(_stepDetails.TargetTable);

        if (shouldTerminateExecution)
        {
            await UpdatePipelineLog("\n" + CurrentTimestamp + " - Warning:" +
                                    "\n\nPreSql, PostSql and Filter Expression contains field placeholders which couldn't be found in the Control Query result. Skipping the Sap Extraction process." +
                                    "\n\nMake sure that names of the field placeholders inside these inputs matches the column names from Control Query result (comparison is case sensitive)." +
                                    "\n\nIt is also possible that Control Query result was empty or invalid.");
            return "Skipped";
        }

        // The per-row path is chosen only when the filter expression itself has a placeholder
        // matching a first-row column. PreSql and PostSql get their own once-or-per-row decision
        // inside each path.
        var shouldExecuteSqlScriptsMultipleTimes = ShouldExecuteScriptMulitpleTimes(filterExpr, controlQueryResult, filterExprFilterFields);

        if (shouldExecuteSqlScriptsMultipleTimes)
        {
            await ExtractTableDataMultipleTimes(sapDataSource, filterExpr, controlQueryResult, filterExprFilterFields);
        }
        else
        {
            await ExtractTableDataOnce(sapDataSource, filterExpr, controlQueryResult, filterExprFilterFields);
        }

        // `_totalExtractedRows` has been summed by the chunk callback across every extraction call
        // made above.
        await UpdatePipelineLog($"\n==========================\n\n{CurrentTimestamp} - Sap data extraction completed, total number of extracted rows: {_totalExtractedRows}");

        return _oneOfSapExecutionTaskHasBeenSkipped ? "Skipped" : "Finished";
    }

    /// <summary>
    /// Per-row path: PreSql and PostSql without row-level placeholders run once, before and after
    /// the loop. Scripts with matching placeholders run inside the loop for each control row,
    /// around that row's extraction.
    /// </summary>
    private async Task ExtractTableDataMultipleTimes(SapDirectDataSource sapDataSource, string filterExpr, List<IDictionary<string, object>> controlQueryResult, List<string> filterExprFilterFields)
    {
        var preSqlFilterFields = _sapService.GetFilterFieldsFromScript(_stepDetails.PreSql);
        var postSqlFilterFields = _sapService.GetFilterFieldsFromScript(_stepDetails.PostSql);

        var preSqlScriptsContainsFieldPlaceholdersWhichCannotBeReplaced = ScriptContainsFilterFieldsPlaceholdersWhichCannotBeReplaced(controlQueryResult, preSqlFilterFields);
        var postSqlScriptsContainsFieldPlaceholdersWhichCannotBeReplaced = ScriptContainsFilterFieldsPlaceholdersWhichCannotBeReplaced(controlQueryResult, postSqlFilterFields);
        var extractionFilterExprContainsFieldPlaceholderWhichCannotBeReplaced = ScriptContainsFilterFieldsPlaceholdersWhichCannotBeReplaced(controlQueryResult, filterExprFilterFields);

        var shouldExecutePreSqlScriptsMultipleTimes = ShouldExecuteScriptMulitpleTimes(_stepDetails.PreSql, controlQueryResult, preSqlFilterFields);
        var shouldExecutePostSqlScriptsMultipleTimes = ShouldExecuteScriptMulitpleTimes(_stepDetails.PostSql, controlQueryResult, postSqlFilterFields);

        // An unmatched PreSql is never run. The warning message also marks the step as skipped.
        if (preSqlScriptsContainsFieldPlaceholdersWhichCannotBeReplaced)
        {
            await UpdatePipelineLog(GetSkipExecutionWarningMessage("PreSql"));
        }
        else if(!shouldExecutePreSqlScriptsMultipleTimes)
        {
            await ExecutePreSql(_stepDetails.PreSql);
        }

        if (extractionFilterExprContainsFieldPlaceholderWhichCannotBeReplaced)
        {
            await UpdatePipelineLog(GetSkipExtractionExecutionMessage());
        }
        else
        {
            await UpdatePipelineLog($"\n{CurrentTimestamp} - Executing Extraction process '{controlQueryResult.Count}' time(s) for each control query result row.");
        }

        // Used only for the "(current/total)" log labels.
        var iterationCount = controlQueryResult.Count;
        
        foreach (var (row, i) in controlQueryResult.Select((value, i) => (value, i)))
        {
            var currentIteration = i + 1;

            await ThrowIfCancellationRequested(_connectionCredentials, _executionID, _cancellationTokenSource);

            // The guard also excludes unmatched scripts. Those can still be flagged as per-row
            // when at least one, but not all, of their fields match.
            if (!preSqlScriptsContainsFieldPlaceholdersWhichCannotBeReplaced && shouldExecutePreSqlScriptsMultipleTimes)
            {
                var preSql = ReplaceFieldPlaceholdersWithControlQueryRowValues(_stepDetails.PreSql, row, preSqlFilterFields);
                await ExecutePreSql(preSql, currentIteration, iterationCount);
            }

            if(!extractionFilterExprContainsFieldPlaceholderWhichCannotBeReplaced)
            {
                // Builds this row's WHERE clause by substituting the row's column values into the
                // filter expression.
                var whereClause = ReplaceFieldPlaceholdersWithControlQueryRowValues(filterExpr, row, filterExprFilterFields);
               
                await AppendExtractingDataMessageToLog(whereClause, currentIteration, iterationCount);
                // `LoadAndTransformDataToTargetTable` is passed as the callback that receives each
                // extracted `DataTable` of up to `ChunkSize` rows.
                sapDataSource.ExtractTableDataInChunks(_stepDetails.SourceTable, whereClause, _stepDetails.SapExtractionTable, 
                    LoadAndTransformDataToTargetTable, _stepDetails.ChunkSize);
            }
            
            if(!postSqlScriptsContainsFieldPlaceholdersWhichCannotBeReplaced && shouldExecutePostSqlScriptsMultipleTimes)
            {
                var postSql = ReplaceFieldPlaceholdersWithControlQueryRowValues(_stepDetails.PostSql, row, postSqlFilterFields);
                await ExecutePostSql(postSql, currentIteration, iterationCount);
            }
        }
        
        // A PostSql that was neither unmatched nor per-row is run once here, after all rows are
        // extracted.
        if (postSqlScriptsContainsFieldPlaceholdersWhichCannotBeReplaced)
        {
            await UpdatePipelineLog(GetSkipExecutionWarningMessage("PostSql"));
        }
        else if(!shouldExecutePostSqlScriptsMultipleTimes)
        {
            await ExecutePostSql(_stepDetails.PostSql);
        }
    }

    /// <summary>
    /// Once path. It is reached only when the filter expression has no placeholder matching a
    /// first-row column, so any placeholders left in it count as unmatched. The filter is therefore
    /// either skipped or used unchanged as the WHERE clause.
    /// </summary>
    private async Task ExtractTableDataOnce(SapDirectDataSource sapDataSource, string filterExpr, List<IDictionary<string, object>> controlQueryResult, List<string> filterExprFilterFields)
    {
        string whereClause = filterExpr;
        var extractionFilterExprContainsFieldPlaceholderWhichCannotBeReplaced = ScriptContainsFilterFieldsPlaceholdersWhichCannotBeReplaced(controlQueryResult, filterExprFilterFields);

        // `ExecuteNonQueryAsync` makes its own placeholder check, so PreSql and PostSql can still
        // run per row even though extraction runs once.
        await ExecuteNonQueryAsync(_stepDetails.PreSql, "PreSql", controlQueryResult, _executionTimeoutInSec);

        if (extractionFilterExprContainsFieldPlaceholderWhichCannotBeReplaced)
        {
            await UpdatePipelineLog(GetSkipExtractionExecutionMessage());
        }
        else
        {
            await UpdatePipelineLog("\n" + CurrentTimestamp + " - Executing Extraction process. Current setup of Control Query and Filter Expression will not create any variable 'Where' clauses.");
            await AppendExtractingDataMessageToLog(whereClause);
            sapDataSource.ExtractTableDataInChunks(_stepDetails.SourceTable, whereClause, _stepDetails.SapExtractionTable,
                LoadAndTransformDataToTargetTable, _stepDetails.ChunkSize);
        }

        await ExecuteNonQueryAsync(_stepDetails.PostSql, "PostSql", controlQueryResult, _executionTimeoutInSec);
    }

    /// <summary>
    /// Chunk callback with a synchronous signature, so the async log and cancellation helpers are
    /// blocked on with `Wait`.
    /// </summary>
    private void LoadAndTransformDataToTargetTable(ReadTable read, DataTable dataTable)
    {
        // `Wait` with the token throws `OperationCanceledException` if cancellation is signalled
        // while waiting. Checking both before and after the copy stops the run between chunks.
        ThrowIfCancellationRequested(_connectionCredentials, _executionID, _cancellationTokenSource).Wait(_cancellationTokenSource.Token);

        var targetTableName = _stepDetails.TargetTable;
        var extractionFields = _stepDetails.SapExtractionTable.Fields;

        // Each chunk opens its own SQL connection and bulk copy.
        var rowCount = BulkCopySapDataToTargetTable(dataTable, targetTableName, extractionFields, _executionTimeoutInSec);
        _totalExtractedRows += rowCount;

        UpdatePipelineLog($"    {CurrentTimestamp} - Chunk data extraction completed, row count: {rowCount}").Wait();

        ThrowIfCancellationRequested(_connectionCredentials, _executionID, _cancellationTokenSource).Wait(_cancellationTokenSource.Token);
    }

    /// <summary>
    /// Copies one chunk into `targetTableName` and returns the number of rows in the chunk.
    /// </summary>
    private int BulkCopySapDataToTargetTable(DataTable dataTable, 
                                             string targetTableName, 
                                             List<SapExtractionTableField> extractionFields,
                                             int bulkCopyTimeout)
    {
        using (var connection = _sqlService.CreateSqlConnection(_clusterConnector.GetConnectionString(_connectionCredentials)))
        {
            connection.Open();

            using (var bulkCopy = new SqlBulkCopy(connection)
                   {
                       DestinationTableName = targetTableName,
                       BulkCopyTimeout = bulkCopyTimeout,
                   })
            {
                // SAP chunks lack the data source column, so one is added whose `DefaultValue`
                // stamps every row with the step's `DataSourceID`. The column is left alone if it
                // already exists.
                if (!dataTable.Columns.Contains(DataSourceIDColumnName))
                {
                    var dataSourceIdColumn = new DataColumn(DataSourceIDColumnName)
                                             {
                                                 DefaultValue = _stepDetails.DataSourceID
                                             };
                    dataTable.Columns.Add(dataSourceIdColumn);
                }

                // Explicit mappings limit the copy to the `DataSourceID` column plus the
                // configured extraction fields, matched by identical source and destination names.
                // Other columns in the `DataTable` are not written.
                bulkCopy.ColumnMappings.Add(new SqlBulkCopyColumnMapping(DataSourceIDColumnName, DataSourceIDColumnName));

                foreach (var field in extractionFields)
                {
                    var columnName = field.Name;
                    bulkCopy.ColumnMappings.Add(new SqlBulkCopyColumnMapping(columnName, columnName));
                }

                bulkCopy.WriteToServer(dataTable);
                return dataTable.Rows.Count;
            }
        }
    }

    /// <summary>
    /// Inspects only the first control row. It returns true when the script is non-empty, a first
    /// row exists and at least one placeholder field is a key of that row. For example, fields
    /// `[Plant, Year]` with a first row keyed `{Plant}` give true.
    /// </summary>
    private bool ShouldExecuteScriptMulitpleTimes(string script, List<IDictionary<string, object>> controlQueryResult, 
                                                  List<string> filterFields)
    {
        var firstValue = controlQueryResult.FirstOrDefault();
        var shouldExecuteMultipleTimes = !string.IsNullOrEmpty(script) && firstValue != null && filterFields.Any(firstValue.ContainsKey);
        return shouldExecuteMultipleTimes;
    }

    /// <summary>
    /// True when the script has placeholder fields and there are no rows, the first row has no
    /// columns, or any field is missing from the first row. With fields `[Plant, Year]` and keys
    /// `{Plant}` this gives true. An empty field list always gives false.
    /// </summary>
    private bool ScriptContainsFilterFieldsPlaceholdersWhichCannotBeReplaced
        (List<IDictionary<string, object>> controlQueryResult, 
                                                      List<string> filterFields)
    {
        var firstValue = controlQueryResult.FirstOrDefault();
        // Only the first row's keys are checked. Rows are assumed to share the same columns.
        var containsNotMatchedFilterFieldPlaceholders = filterFields.Any() && (firstValue == null || firstValue.Count == 0 || !filterFields.All(firstValue.ContainsKey));
        return containsNotMatchedFilterFieldPlaceholders;
    }

    /// <summary>
    /// Replaces each `{Field}` with the row's value as text. For example, `WERKS = '{Plant}'` with
    /// `Plant` = 1000 becomes `WERKS = '1000'`. Fields absent from the row leave their placeholder
    /// text in place.
    /// </summary>
    private string ReplaceFieldPlaceholdersWithControlQueryRowValues(string script, IDictionary<string, object> controlQueryRow, 
                                                                     List<string> filterFields)
    {
        var result = script;

        foreach (var fieldName in filterFields)
        {
            var placeholder = "{" + fieldName + "}";
            if (controlQueryRow.TryGetValue(fieldName, out var fieldValue))
            {
                result = result.Replace(placeholder, fieldValue.ToString());
            }
        }

        return result;
    }

    private async Task TruncateTargetTable(string targetTable)
    {
        // Runs only when the step enables truncation and a target table name is set.
        if (_stepDetails.TruncateTargetTable && !string.IsNullOrEmpty(targetTable))
        {
            await _clusterConnector.TruncateTable(_connectionCredentials, targetTable);
            await UpdatePipelineLog($"\n{CurrentTimestamp} - Truncate Target Table ('{targetTable}') completed successfully.");
        }
    }

    /// <summary>
    /// Used by the once path for PreSql and PostSql. It skips blank scripts and warns on unmatched
    /// placeholders, then runs the script per row or once. After that it pauses one second and
    /// rechecks cancellation.
    /// </summary>
    private async Task ExecuteNonQueryAsync(string operation, string operationName, List<IDictionary<string, object>> controlQueryResult, int commandTimeout)
    {
        if (string.IsNullOrWhiteSpace(operation))
        {
            return;
        }

        var filterFields = _sapService.GetFilterFieldsFromScript(operation);
        var containsNotMatchedFilterFieldPlaceholders = ScriptContainsFilterFieldsPlaceholdersWhichCannotBeReplaced(controlQueryResult, filterFields);

        if (containsNotMatchedFilterFieldPlaceholders)
        {
            await UpdatePipelineLog(GetSkipExecutionWarningMessage(operationName));
            return;
        }

        await ThrowIfCancellationRequested(_connectionCredentials, _executionID, _cancellationTokenSource);

        // Routes SQL server info messages, such as PRINT output, into the step log. The handler
        // property is reassigned on every call.
        _clusterConnector.SqlInfoMessageHandler = async (message) =>
                                                  {
                                                      await UpdatePipelineLog("\n   " + CurrentTimestamp + " - " + message);
                                                  };

        var shouldExecuteSqlScriptsMultipleTimes = ShouldExecuteScriptMulitpleTimes(operation, controlQueryResult, filterFields);

        if (shouldExecuteSqlScriptsMultipleTimes)
        {
            await UpdatePipelineLog($"\n{CurrentTimestamp} - Executing '{operationName}' '{controlQueryResult.Count}' time(s) for each control query result row.");

            var iterationCount = controlQueryResult.Count;

            foreach (var (row, i) in controlQueryResult.Select((value, i) => (value, i)))
            {
                var currentIteration = i + 1;

                await ThrowIfCancellationRequested(_connectionCredentials, _executionID, _cancellationTokenSource);

                var operationWithDynamicValues = ReplaceFieldPlaceholdersWithControlQueryRowValues(operation, row, filterFields);

                await AppendExecutingOperationMessageToLog(operationName, currentIteration, iterationCount);
                await _clusterConnector.ExecuteNonQueryAsync(_connectionCredentials, operationWithDynamicValues, commandTimeout);
            }
        }
        else
        {
            await AppendExecutingOperationMessageToLog(operationName);
            await _clusterConnector.ExecuteNonQueryAsync(_connectionCredentials, operation, commandTimeout);
        }

        // A cancellable one-second pause. `Task.Delay` throws if the token is cancelled during the
        // wait.
        await Task.Delay(TimeSpan.FromSeconds(1), _cancellationTokenSource.Token);
        await ThrowIfCancellationRequested(_connectionCredentials, _executionID, _cancellationTokenSource);
    }

    /// <summary>
    /// Used by the per-row path, whose caller has already resolved placeholders and the skip
    /// decision. Unlike `ExecuteNonQueryAsync`, it does no placeholder checking and no cancellation
    /// check after the pause.
    /// </summary>
    private async Task ExecuteSqlScript(string sqlScript, string scriptName, long? currentIteration = null, long? iterationCount = null)
    {
        if (string.IsNullOrWhiteSpace(sqlScript))
        {
            return;
        }

        _clusterConnector.SqlInfoMessageHandler = async (message) =>
                                                  {
                                                      await UpdatePipelineLog("\n   " + CurrentTimestamp + " - " + message);
                                                  };

        await AppendExecutingOperationMessageToLog(scriptName, currentIteration, iterationCount);
        await _clusterConnector.ExecuteNonQueryAsync(_connectionCredentials, sqlScript, _executionTimeoutInSec);

        await Task.Delay(TimeSpan.FromSeconds(1), _cancellationTokenSource.Token);
    }

    private async Task ExecutePreSql(string preSqlScript, long? currentIteration = null, long? iterationCount = null)
    {
        await ExecuteSqlScript(preSqlScript, "PreSql", currentIteration, iterationCount);
    }

    private async Task ExecutePostSql(string postSqlScript, long? currentIteration = null, long? iterationCount = null)
    {
        await ExecuteSqlScript(postSqlScript, "PostSql", currentIteration, iterationCount);
    }

    /// <summary>
    /// Appends `message` to the log of the current pipeline step, using the IDs taken from `_step`.
    /// </summary>
    private async Task UpdatePipelineLog(string message)
    {
        await _pipelineStepLogService.UpdatePipelineStepLogMessage(_connectionCredentials, _executionID, _step.PipelineID, _step.StepID, 
                                                                   message);
    }

    /// <summary>
    /// Besides building the text, it sets `_oneOfSapExecutionTaskHasBeenSkipped`, so calling it is
    /// what marks the step result as "Skipped".
    /// </summary>
    private string GetSkipExecutionWarningMessage(string operationName, string skipExecutionProcessName = null)
    {
        _oneOfSapExecutionTaskHasBeenSkipped = true;

        var warningMessage = $"\n{CurrentTimestamp} - Warning: {operationName} contains field placeholders which couldn't be found in the Control Query result. Skipping the {skipExecutionProcessName ?? operationName} execution process.";
        return warningMessage;
    }

    /// <summary>
    /// Names the failing input "Filter Expression" but reports the skipped process as "Extraction".
    /// </summary>
    private string GetSkipExtractionExecutionMessage()
    {
        return GetSkipExecutionWarningMessage("Filter Expression", "Extraction");
    }

    private async Task AppendExecutingOperationMessageToLog(string operationName, long? currentIteration = null, long? iterationCount = null)
    {
        await UpdatePipelineLog($"\n{CurrentTimestamp} - Executing '{operationName}' {GetIterationCountMessage(currentIteration, iterationCount)}");
    }

    private async Task AppendExtractingDataMessageToLog(string whereClause, long? currentIteration = null, long? iterationCount = null)
    {
        // An empty filter logs a trailing ": " instead of a `Where:` clause.
        var whereClauseString = !string.IsNullOrEmpty(whereClause) ? $" Where: \"{whereClause}\"" : ": ";
        await UpdatePipelineLog($"\n{CurrentTimestamp} - Extracting Data {GetIterationCountMessage(currentIteration, iterationCount)}{whereClauseString}" + "\n");
    }

    /// <summary>
    /// Missing values default to 1. For example, (null, null) gives "(1/1)" and (2, 5) gives
    /// "(2/5)".
    /// </summary>
    private string GetIterationCountMessage(long? currentIteration = null, long? iterationCount = null)
    {
        const int defaultIterationNumber = 1;
        return $"({currentIteration ?? defaultIterationNumber}/{iterationCount ?? defaultIterationNumber})";
    }

    /// <summary>
    /// Testing is not offered for this step type, so the method always throws
    /// `NotSupportedException`.
    /// </summary>
    public Task<int> TestStep(ConnectionCredentials connectionCredentials, PipelineStep step, CancellationTokenSource cancellationToken)
    {
        throw new NotSupportedException();
    }
}
