/*
 * Runs a pipeline step that moves data between data sources. It runs optional pre-SQL on the
 * target, then bulk-copies the result of each command in the step's SQL from the source into the
 * target table, then runs optional post-SQL on the target. StartStep lets the base class start the
 * step, then drives ExecuteSqlCommands, which reads _stepDetails, _connectionCredentials,
 * _executionTimeoutInSec and _cancellationTokenSource from the base class. The other public
 * methods work outside a run: they preview the source query, generate a CREATE TABLE statement
 * from its first row, and create the target table with it. Global parameters are injected into the
 * step's SQL and into the pre- and post-SQL before they run.
 */
using Microsoft.Data.SqlClient;
using RENLAREL.Exceptions;
using RENLAREL.Models;
using RENLAREL.Models.Integration;
using RENLAREL.Models.Integration.DataSources;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Models.Integration.StepDetails;
using RENLAREL.Services.Integration.BulkLoad;
using RENLAREL.Services.Integration.DataSources;

namespace RENLAREL.Services.Integration.Pipelines
{
    public class SqlDataTransferService : PipelineStepServiceBase<SqlDataTransferStepDetails>, ISqlDataTransferService, IProcessService
    {
        private readonly IClusterConnector _clusterConnector;
        private readonly IDataSourceResolver _dataSourceResolver;
        private readonly IResponseService _responseService;
        private readonly IDataSourceService _dataSourceService;
        private readonly ISqlQueryService _sqlQueryService;
        private readonly IUserPreferenceService _userPreferenceService;
        private readonly ISqlBulkCopyExecutor _sqlBulkCopyExecutor;
        private readonly IGlobalParametersService _globalParametersService;
        private readonly IMsSqlService _msSqlService;

        public SqlDataTransferService(
            IPipelineLogService pipelineLogService,
            IClusterConnector clusterConnector,
            IDataSourceResolver dataSourceResolver,
            IResponseService responseService,
            IPipelineStepLogService pipelineStepLogService,
            IDataSourceService dataSourceService,
            IUserPreferenceService userPreferenceService,
            ISqlQueryService sqlQueryService,
            ISqlBulkCopyExecutor sqlBulkCopyExecutor,
            IGlobalParametersService globalParametersService,
            IMsSqlService msSqlService) 
            : base(pipelineLogService, pipelineStepLogService, userPreferenceService)
        {
            _clusterConnector = clusterConnector;
            _dataSourceResolver = dataSourceResolver;
            _responseService = responseService;
            _dataSourceService = dataSourceService;
            // The base class also receives userPreferenceService. This class keeps its own
            // reference for reading bulk copy options and timeouts.
            _userPreferenceService = userPreferenceService;
            _sqlQueryService = sqlQueryService;
            _sqlBulkCopyExecutor = sqlBulkCopyExecutor;
            _globalParametersService = globalParametersService;
            _msSqlService = msSqlService;
        }

        public override async Task<PipelineExecutionResult> StartStep(
            PipelineStep step,
            ConnectionCredentials connectionCredentials,
            string executionID,
            CancellationTokenSource cancellationTokenSource)
        {
            // base.StartStep runs first. The code after it passes _connectionCredentials, not the
            // connectionCredentials parameter.
            var stepExecutionResult = await base.StartStep(step, connectionCredentials, executionID, cancellationTokenSource);

            var executionResult = await ExecuteSqlCommands(_connectionCredentials);

            // ExecuteSqlCommands either returns 200 or throws. An exception from the transfer
            // therefore propagates out of StartStep instead of producing an Error status.
            stepExecutionResult.ExecutionStatus = _responseService.IsSuccessStatusCode(executionResult) ? "Success" : "Error";

            return stepExecutionResult;
        }

        private async Task<int> ExecuteSqlCommands(ConnectionCredentials connectionCredentials)
        {
            // The target data source is resolved once for the pre- and post-SQL. Its SourceType is
            // passed along as the source type, and a null data source gives a null type.
            var targetDataSource = await _dataSourceService.GetDataSource(connectionCredentials, _stepDetails.TargetDataSourceID);
            var targetDatabaseDataSource = await _dataSourceResolver.GetDatabaseDataSource(connectionCredentials, targetDataSource);

            try
            {
                // Options are read with the base class's _connectionCredentials, while the lookups
                // above use the parameter. StartStep passes the same object for both.
                var bulkCopyOptions = await _userPreferenceService.GetBulkCopyOptions(_connectionCredentials);

                // Pre-SQL runs before the transfer and post-SQL after it, both against the
                // target's connection string and with the step timeout. If pre-SQL throws, the
                // transfer never starts.
                if (!string.IsNullOrWhiteSpace(_stepDetails.PreSql))
                {
                    await PostPipelineStepLog("Executing PreSQL script", PipelineStepLogLevel.DEBUG);

                    await ExecuteNonQueryAsync(connectionCredentials, targetDatabaseDataSource.GetConnectionString(), _stepDetails.PreSql, targetDataSource?.SourceType, _executionTimeoutInSec);
                    
                    await PostPipelineStepLog("PreSQL script execution has finished", PipelineStepLogLevel.DEBUG);
                }

                await ExecuteDataTransfer(connectionCredentials, bulkCopyOptions);
                
                if (!string.IsNullOrWhiteSpace(_stepDetails.PostSql))
                {
                    await PostPipelineStepLog("Executing PostSQL script", PipelineStepLogLevel.DEBUG);
                    
                    await ExecuteNonQueryAsync(connectionCredentials, targetDatabaseDataSource.GetConnectionString(), _stepDetails.PostSql, targetDataSource?.SourceType, _executionTimeoutInSec);
                    
                    await PostPipelineStepLog("PostSQL script execution has finished", PipelineStepLogLevel.DEBUG);
                }
            }
            catch (Exception ex)
            {
                // The exception is logged with its stack trace and rethrown unchanged, so callers
                // see the original exception type.
                Serilog.Log.Error(ex, "Error in SQL data transfer: ");
                throw;
            }

            return 200;
        }

        /// <summary>
        /// Returns up to topRows rows of the step's source query (100 by default) and never touches
        /// the target.
        /// </summary>
        public async Task<IReadOnlyCollection<IDictionary<string, dynamic>>> TestQueryFromProcess(
            ConnectionCredentials connectionCredentials,
            SqlDataTransferStepDetails stepDetails,
            int topRows = 100)
        {
            // The assignment is needed because InjectGlobalParameters below reads the field, not
            // the parameter. It also replaces the instance's credentials for any later call.
            _connectionCredentials = connectionCredentials;

            var sourceDataSource = await _dataSourceService.GetDataSource(connectionCredentials, stepDetails.SourceDataSourceID);

            var databaseDataSource = await _dataSourceResolver.GetDatabaseDataSource(connectionCredentials, sourceDataSource);

            // The timeout here comes from user preferences, not from the step's
            // _executionTimeoutInSec.
            var timeoutInSeconds = await _userPreferenceService.GetIntegrationTimeoutInSeconds(connectionCredentials);

            var sqlWithVariables = await _globalParametersService.InjectGlobalParameters(_connectionCredentials, stepDetails.Sql);

            var data = await _sqlQueryService.TestSqlQuery(databaseDataSource, new Models.TestSqlQueryModel()
            {
                SqlQuery = sqlWithVariables,
                TopRows = topRows,
                CommandTimeout = timeoutInSeconds
            });

            return data;
        }

        /// <summary>
        /// Runs the source query for one row. The SQL query service then builds a CREATE TABLE
        /// statement for stepDetails.TargetTable from that row, using the target data source's
        /// type.
        /// </summary>
        public async Task<string> GenerateCreateTableStatement(ConnectionCredentials connectionCredentials, SqlDataTransferStepDetails stepDetails)
        {
            var sourceDataSource = await _dataSourceService.GetDataSource(connectionCredentials, stepDetails.SourceDataSourceID);

            var databaseDataSource = await _dataSourceResolver.GetDatabaseDataSource(connectionCredentials, sourceDataSource);

            var timeoutInSeconds = await _userPreferenceService.GetIntegrationTimeoutInSeconds(connectionCredentials);

            var sqlWithVariables = await _globalParametersService.InjectGlobalParameters(connectionCredentials, stepDetails.Sql);

            var result = await _sqlQueryService.TestSqlQuery(databaseDataSource, new Models.TestSqlQueryModel()
            {
                SqlQuery = sqlWithVariables,
                TopRows = 1,
                CommandTimeout = timeoutInSeconds
            });

            var firstRow = result.FirstOrDefault();

            // With no rows, or a row with no columns, there is nothing to derive columns from, so
            // generation stops with a NullReferenceException carrying this message.
            if (firstRow == null || !firstRow.Any())
            {
                const string message = "Sql query result of source table is empty";

                throw new NullReferenceException(message);
            }

            var targetDataSource = await _dataSourceService.GetDataSource(connectionCredentials, stepDetails.TargetDataSourceID);

            var statement = _sqlQueryService.GenerateCreateTableStatement(firstRow, stepDetails.TargetTable, targetDataSource?.SourceType);

            return statement;
        }

        /// <summary>
        /// Creates the table that GenerateCreateTableStatement describes, so the source query runs
        /// once before the target is touched.
        /// </summary>
        public async Task GenerateTargetTable(ConnectionCredentials connectionCredentials, SqlDataTransferStepDetails stepDetails)
        {
            // Checked first so that no source query runs for a missing name. A name made only of
            // whitespace passes this check.
            if (string.IsNullOrEmpty(stepDetails.TargetTable))
            {
                Serilog.Log.Error("Target table name is empty. Target table cannot be created");
                throw new RenlarelException("Target table name is empty. Target table cannot be created.");
            }

            var createTableStatement = await GenerateCreateTableStatement(connectionCredentials, stepDetails);
            
            var targetDataSource = await _dataSourceService.GetDataSource(connectionCredentials, stepDetails.TargetDataSourceID);

            var targetDatabaseDataSource = await _dataSourceResolver.GetDatabaseDataSource(connectionCredentials, targetDataSource);

            var timeoutInSeconds = await _userPreferenceService.GetIntegrationTimeoutInSeconds(connectionCredentials);

            try
            {
                // The statement runs as generated, without global parameter injection, using the
                // target's SourceType and the timeout from preferences.
                await _sqlQueryService.ExecuteNonQueryAsync(connectionCredentials, targetDatabaseDataSource.GetConnectionString(), createTableStatement, targetDatabaseDataSource.SourceType, timeoutInSeconds);
            }
            catch(Exception ex)
            {
                // Only the failure's message is logged. The thrown RenlarelException carries fixed
                // text and no inner exception.
                Serilog.Log.Error("Error when creating target table for sql data transfer: {Message}", ex.Message);
                throw new RenlarelException("Error when creating target table for sql data transfer.");
            }
        }

        /// <summary>
        /// Splits the parameter-injected SQL into commands with GetSqlCommands. It bulk-copies the
        /// result of each command into _stepDetails.TargetTable and logs the row count after each
        /// copy.
        /// </summary>
        private async Task ExecuteDataTransfer(ConnectionCredentials connectionCredentials, BulkCopyOptions bulkCopyOptions)
        {
            var sourceDataSource = await _dataSourceService.GetDataSource(connectionCredentials, _stepDetails.SourceDataSourceID);
            var sourceDatabaseDataSource = await _dataSourceResolver.GetDatabaseDataSource(connectionCredentials, sourceDataSource);

            var sourceConnectionString = sourceDatabaseDataSource.GetConnectionString();

            var sqlWithVariables = await _globalParametersService.InjectGlobalParameters(_connectionCredentials, _stepDetails.Sql);
            var sqlCommands = _msSqlService.GetSqlCommands(sqlWithVariables);

            foreach (var cmd in sqlCommands)
            {
                BulkCopyModel bulkCopyModel;

                // A TargetDataSourceID of "0" sends rows as MSSQL to the database reached through
                // the step's credentials. Any other ID resolves that data source and passes its
                // connection string with null credentials instead. In both cases the last argument
                // forwards messages raised during the copy to the step log.
                if (_stepDetails.TargetDataSourceID == "0")
                {
                    bulkCopyModel = new BulkCopyModel(
                        sourceDataSource?.SourceType, 
                        sourceConnectionString, 
                        cmd, 
                        "MSSQL", 
                        _stepDetails.TargetTable,
                        _connectionCredentials,
                        null,
                        bulkCopyOptions,
                        null,
                        async e => await PostPipelineStepLog(e));
                }
                else
                {
                    // The target is looked up again for every command, so two commands mean two
                    // lookups of the same data source.
                    var targetDataSource = await _dataSourceService.GetDataSource(connectionCredentials, _stepDetails.TargetDataSourceID);
                    var targetDatabaseDataSource = await _dataSourceResolver.GetDatabaseDataSource(connectionCredentials, targetDataSource);
                    var targetConnectionString = targetDatabaseDataSource.GetConnectionString();
                    
                    bulkCopyModel = new BulkCopyModel(
                        sourceDataSource?.SourceType, 
                        sourceConnectionString, 
                        cmd, 
                        targetDataSource?.SourceType, 
                        _stepDetails.TargetTable,
                        null, 
                        targetConnectionString, 
                        bulkCopyOptions,
                        null,
                        async e => await PostPipelineStepLog(e));
                }

                // Cancellation reaches the copy only through the base class's token. A failure
                // here aborts the remaining commands and the post-SQL.
                int transferedLines = await _sqlBulkCopyExecutor.ExecuteBulkCopy(bulkCopyModel, _cancellationTokenSource.Token);

                await PostPipelineStepLog($"Data transfer finished. Transferred rows: {transferedLines}");
            }
        }

        /// <summary>
        /// Skips blank scripts and checks cancellation before and after execution. It injects
        /// global parameters into the script before running it.
        /// </summary>
        private async Task ExecuteNonQueryAsync(ConnectionCredentials connectionCredentials, string connectionString, string operation, string sourceType, int commandTimeout)
        {
            if (string.IsNullOrWhiteSpace(operation))
            {
                return;
            }

            await ThrowIfCancellationRequested();

            var sqlWithVariables = await _globalParametersService.InjectGlobalParameters(_connectionCredentials, operation);

            // Registers a callback on the cluster connector that posts each message it receives to
            // the step log.
            _clusterConnector.SetSqlInfoMessageHandler(async e => await PostPipelineStepLog(e));
            
            await _sqlQueryService.ExecuteNonQueryAsync(connectionCredentials, connectionString, sqlWithVariables, sourceType, commandTimeout);

            await ThrowIfCancellationRequested();
        }
    }
}
