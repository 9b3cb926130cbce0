/*
 * Copies data from a source data source into MSSQL tables in the integration schema, with one bulk
 * copy for each company and each connector query of a module. ExecuteSqlDataExtractionAsync opens
 * one source connection and lists the module's connector queries. For each company it then fetches
 * each query's SQL, fills in the company, data source, timestamp and period variables, and hands
 * the script and the source connection string to the bulk copy executor. Progress for each company
 * and table goes to the pipeline step log. The source connection is disposed in a finally block
 * however the loops end.
 */
using RENLAREL.Models;
using RENLAREL.Models.Connectors;
using RENLAREL.Models.Integration;
using RENLAREL.Models.Integration.DataSources;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Models.Integration.StepDetails.Etl;
using RENLAREL.Services.DatabaseSettings;
using RENLAREL.Services.Integration.BulkLoad;
using RENLAREL.Services.Integration.DataSources;
using System.Threading;

namespace RENLAREL.Services.Integration.Pipelines
{
    public class SqlDataExtractionService : ISqlDataExtractionService
    {
        private readonly IMsSqlService _msSqlService;
        private readonly IDataSourceResolver _dataSourceResolver;
        private readonly ISqlBulkCopyExecutor _sqlBulkCopyExecutor;
        private readonly IPipelineStepLogService _pipelineStepLogService;
        private readonly IUserPreferenceService _userPreferenceService;
        private readonly IConnectorService _connectorService;

        /// <summary>
        /// Query names left out of the extraction list. The match is exact and case-sensitive, so
        /// only a query named exactly GetCompanies is skipped.
        /// </summary>
        private readonly string[] _excludedQueries = { "GetCompanies" };

        public SqlDataExtractionService(IMsSqlService msSqlService,
            IDataSourceResolver dataSourceResolver,
            IPipelineStepLogService pipelineStepLogService,
            IUserPreferenceService userPreferenceService,
            IConnectorService connectorService,
            ISqlBulkCopyExecutor sqlBulkCopyExecutor)
        {
            _msSqlService = msSqlService;
            _dataSourceResolver = dataSourceResolver;
            _pipelineStepLogService = pipelineStepLogService;
            _userPreferenceService = userPreferenceService;
            _connectorService = connectorService;
            _sqlBulkCopyExecutor = sqlBulkCopyExecutor;
        }

        /// <summary>
        /// Bulk copy options and the period parts are computed once, before the loops. The
        /// cancellation token reaches only the per-query connector lookups and the bulk copies, not
        /// the log calls.
        /// </summary>
        public async Task ExecuteSqlDataExtractionAsync(DataSource dataSource, string moduleName, string[] companyIds,
            PipelineStep step, EtlStepDetails etlStepDetails, ConnectionCredentials targetConnectionCredentials,
            string executionID, CancellationTokenSource cancellationTokenSource)
        {
            var bulkCopyOptions = await _userPreferenceService.GetBulkCopyOptions(targetConnectionCredentials);

            // Both period values need at least four characters. A value such as 202403 becomes
            // year 2024 and month 03, while a shorter value throws before any connection is
            // opened.
            var periodStart = ExtractETLPeriodData(etlStepDetails.GetFixedPeriodStart());
            var periodEnd = ExtractETLPeriodData(etlStepDetails.PeriodEnd);

            var sourceDatabaseDataSource = await _dataSourceResolver.GetDatabaseDataSource(targetConnectionCredentials, dataSource);
            string sourceConnectionString = sourceDatabaseDataSource.GetConnectionString();
            // This connection is only disposed further down. The bulk copy receives the connection
            // string, not this object.
            var sourceConnection = await sourceDatabaseDataSource.CreateAndOpenDataSourceConnection(sourceConnectionString);

            try
            {
                // The query list is fetched once for all companies. An empty companyIds array
                // imports nothing; with no queries, only the start and finish messages for each
                // company are logged.
                var queries = (await _connectorService.GetConnectorQueries(targetConnectionCredentials,
                        etlStepDetails.Connector!.SourceSystemID,
                        etlStepDetails.Connector.SourceSystemType,
                        moduleName))
                    .Where(query => !_excludedQueries.Contains(query.QueryName))
                    .ToList();

                foreach (var companyId in companyIds)
                {
                    await PostPipelineStepLog(targetConnectionCredentials, executionID, step,
                        $"Importing data for Company ID {companyId}");

                    foreach (var query in queries)
                    {
                        // With module GL and query Accounts the target becomes
                        // integration.tGL_Accounts. If moduleName is null, the name has no module
                        // prefix.
                        string targetTableName = ConvertSqlScriptFileNameToTargetTableName(query.QueryName, moduleName);

                        // The SQL is fetched for every company and every query, so three companies
                        // and four queries make twelve lookups.
                        var queryResult = await _connectorService.GetConnectorQuery(targetConnectionCredentials,
                            new GetConnectorQuery
                            {
                                SourceSystemId = etlStepDetails.Connector.SourceSystemID,
                                SourceTypeId = etlStepDetails.Connector.SourceSystemType,
                                ModuleId = moduleName,
                                QueryName = query.QueryName,
                            }, cancellationTokenSource.Token);

                        var extractionSql = queryResult.Data.QuerySQL;
                        // Milliseconds since the Unix epoch, taken for each query run. Two runs in
                        // the same millisecond get the same value.
                        var executionIdentityId = DateTimeOffset.Now.ToUnixTimeMilliseconds();

                        // Blank SQL is logged at DEBUG and skipped, and the remaining queries for
                        // this company still run.
                        if (string.IsNullOrWhiteSpace(extractionSql))
                        {
                            await PostPipelineStepLog(targetConnectionCredentials, executionID, step,
                                $"Execution of query '{queryResult.Data.QueryName}' was skipped because it is not defined", PipelineStepLogLevel.DEBUG);
                        }
                        else
                        {
                            // The seven variables are, in order: company, data source ID, the
                            // timestamp id, then the year and month of the period start and of the
                            // period end.
                            string sqlScriptWithVariables = _msSqlService.ApplyVariablesToSqlScript(extractionSql,
                                new SqlScriptVariables(companyId, dataSource.DataSourceID.ToString(), executionIdentityId, periodStart.Item1, periodStart.Item2, periodEnd.Item1, periodEnd.Item2));

                            await PostPipelineStepLog(targetConnectionCredentials, executionID, step,
                                $"Importing data for Company ID {companyId} into {targetTableName}");

                            // The target is given by credentials, with a null connection string.
                            // Two string custom columns, keyed DATASOURCEKEY and COMPANY, carry
                            // the data source ID and the company ID.
                            var bulkCopyModel = new BulkCopyModel(
                                sourceType: dataSource.SourceType,
                                sourceConnectionString: sourceConnectionString,
                                sqlScriptWithVariables: sqlScriptWithVariables,
                                targetType: "MSSQL",
                                targetTable: targetTableName,
                                targetConnectionCredentials: targetConnectionCredentials,
                                targetConnectionString: null,
                                bulkCopyOptions: bulkCopyOptions,
                                customColumns: new CustomColumns()
                               {
                                   { CustomColumnKeys.DATASOURCEKEY, (typeof(string), dataSource.DataSourceID) },
                                   { CustomColumnKeys.COMPANY, (typeof(string), companyId) },
                               });
                            // An exception from the copy ends both loops and skips the finish
                            // messages. The finally block still disposes the source connection.
                            var rowsCopied = await _sqlBulkCopyExecutor.ExecuteBulkCopy(bulkCopyModel, cancellationTokenSource.Token);

                            await PostPipelineStepLog(
                                targetConnectionCredentials,
                                executionID,
                                step,
                                $"Importing data for Company ID {companyId} into {targetTableName} finished. Imported rows: {rowsCopied}",
                                PipelineStepLogLevel.INFO);
                        }
                    }

                    await PostPipelineStepLog(targetConnectionCredentials, executionID, step,
                        $"Importing data for Company ID {companyId} finished");
                }

            }
            finally
            {
                // Disposal runs after all companies are done, or after any exception thrown from
                // the loops.
                if (sourceConnection is not null)
                {
                    await sourceConnection.DisposeAsync();
                }
            }
        }

        /// <summary>
        /// Splits a period string at index 4 into year and month. For 202412 the tuple is (2024,
        /// 12); everything after the fourth character, however long, becomes the month part.
        /// </summary>
        private Tuple<string, string> ExtractETLPeriodData(string etlStepPeriod)
        {
            var indexOfCountryCode = 4;
            var PeriodYear = etlStepPeriod[..indexOfCountryCode];
            var PeriodMonth = etlStepPeriod[indexOfCountryCode..];
            return Tuple.Create(PeriodYear, PeriodMonth);
        }

        /// <summary>
        /// Builds the integration-schema table name by prefixing t, plus the module and an
        /// underscore when one is given. Orders alone gives integration.tOrders.
        /// </summary>
        private string ConvertSqlScriptFileNameToTargetTableName(string sqlScriptName, string module = null)
            => module == null ? $"integration.t{sqlScriptName}" : $"integration.t{module}_{sqlScriptName}";
        /// <summary>
        /// Wraps the message with the execution ID and step into a log model. Callers that omit the
        /// level log at INFO.
        /// </summary>
        private async Task PostPipelineStepLog(ConnectionCredentials connectionCredentials, string executionId, PipelineStep step, string logMessage,
            PipelineStepLogLevel? logLevel = PipelineStepLogLevel.INFO)
        {
            var logModel = new PostPipelineStepLogMessageModel(executionId, step, logMessage);
            await _pipelineStepLogService.PostPipelineStepLog(connectionCredentials, logModel, logLevel);
        }
    }
}
