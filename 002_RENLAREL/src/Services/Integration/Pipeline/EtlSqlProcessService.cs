/*
 * Runs one database-sourced ETL pipeline step: StartStep validates the step details and data
 * source type, can refresh stored company records, narrows the step's company IDs to those the
 * source still reports, and then runs SQL extraction. With generic delete enabled, a deletion call
 * and the extraction are handed as delegates to the base class's DeleteIntegrationData; otherwise
 * extraction runs alone. StartStep stores the execution ID, credentials, cancellation source, step
 * and option flags in inherited fields that every later method reads, so it must run first, and
 * concurrent runs on one instance would share that state. Cancellation is checked between remote
 * calls, and progress lines are appended to the step log.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RENLAREL.Models;
using RENLAREL.Models.Integration;
using RENLAREL.Models.Integration.Companies;
using RENLAREL.Models.Integration.DataSource;
using RENLAREL.Models.Integration.DataSources;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Models.Integration.StepDetails;
using RENLAREL.Services.Integration.Companies;
using RENLAREL.Services.Integration.DataSources;
using RENLAREL.Services.Integration.Pipelines;
using RENLAREL.Services.Integration.UserPreferences;
using Serilog;

namespace RENLAREL.Services.Integration.Pipeline
{
    /// <summary>
    /// Handles steps whose details are EtlSqlStepDetails and whose data source type is MSSQL,
    /// ORACLE or ODBC.
    /// </summary>
    public class EtlSqlProcessService : EtlPipelineStepServiceBase, IProcessService
    {
        private readonly IDataDeletionHandler _dataDeletionHandler;
        private readonly ISqlDataExtractionService _sqlDataExtractionService;
        private readonly IDataSourceService _dataSourceService;
        /// <summary>
        /// Supplies the resolver that FetchCompanies uses to turn a data source record into an
        /// adapter that can list companies.
        /// </summary>
        private readonly IDataSourceResolverFactory _dataSourceResolverFactory;

        public EtlSqlProcessService(IDataDeletionHandler dataDeletionHandler,
            IPipelineLogService pipelineLogService,
            IPipelineStepLogService pipelineStepLogService,
            ISqlDataExtractionService sqlDataExtractionService,
            IClusterConnector clusterConnector,
            IDataSourceService dataSourceService,
            ICompanyService companyService,
            IUserPreferenceService userPreferenceService, 
            IDataSourceResolverFactory dataSourceResolverFactory)
            : base(
                clusterConnector,
                companyService,
                pipelineLogService,
                pipelineStepLogService,
                userPreferenceService
            )
        {
            _dataDeletionHandler = dataDeletionHandler;
            _sqlDataExtractionService = sqlDataExtractionService;
            _dataSourceService = dataSourceService;
            _dataSourceResolverFactory = dataSourceResolverFactory;
        }

        /// <summary>
        /// The returned result carries only ExecutionStatus, the string from
        /// RunSQLDataExtractionJobAsync. Wrong step details or a non-database source end the step
        /// with an ApplicationException before any company or extraction work starts.
        /// </summary>
        public async Task<PipelineExecutionResult> StartStep(PipelineStep step,
            ConnectionCredentials connectionCredentials,
            string executionID,
            CancellationTokenSource cancellationToken)
        {
            _executionID = executionID;
            _cancellationTokenSource = cancellationToken;
            _connectionCredentials = connectionCredentials;
            _step = step;

            // A null StepDetails also fails this type test, so a missing value and a wrong type
            // give the same error.
            if (step.StepDetails is not EtlSqlStepDetails etlStepDetails)
            {
                Log.Error($"ETL step details of step {step.StepName} are empty.");
                throw new ApplicationException($"ETL step details of step {step.StepName} are empty.");
            }

            await ThrowIfCancellationRequested(_connectionCredentials, _executionID, _cancellationTokenSource);

            _executionID = executionID;
            // These flags are read later: the delete flag by RunSQLDataExtractionJobAsync and the
            // post-bulkload flag by SQLDataExtractionAsync.
            _genericDeleteEnabled = etlStepDetails.GenericDeleteEnabled;
            _postBulkloadOperationEnabled = etlStepDetails.PostBulkloadEnabled;

            var dataSource = await _dataSourceService.GetDataSource(connectionCredentials, etlStepDetails.DataSourceID);

            await ThrowIfCancellationRequested(_connectionCredentials, _executionID, _cancellationTokenSource);

            // A missing data source gives a null type here, so it is rejected like an unsupported
            // type and the message shows an empty type.
            if (!IsDatabaseDatasource(dataSource?.SourceType))
            {
                Log.Error($"Source type {dataSource?.SourceType} is incorrect for ETL step.");
                throw new ApplicationException($"Source type {dataSource?.SourceType} is incorrect for ETL step.");
            }

            if (etlStepDetails.UpdateCompanies)
            {
                await UpdateListOfCompanies(etlStepDetails);
            }

            // These filtered IDs, not the raw StepCompanyIDs, are what deletion and extraction
            // receive.
            var companyIds = await FetchOnlyAvailableCompanies(etlStepDetails);

            return new PipelineExecutionResult
            {
                ExecutionStatus = await RunSQLDataExtractionJobAsync(step, etlStepDetails, companyIds),
            };
        }

        private bool IsDatabaseDatasource(string sourceType)
        {
            // The match is exact and case-sensitive, so "mssql" or "Oracle" is rejected.
            return sourceType == "MSSQL" || sourceType == "ORACLE" || sourceType == "ODBC";
        }

        /// <summary>
        /// Re-saves each company that the source reports and the step lists, with DataSourceID set
        /// to the step's data source, and writes a start line and a finish line to the step log.
        /// </summary>
        private async Task UpdateListOfCompanies(EtlStepDetails stepDetails)
        {
            var logMessage =
                $"\n{DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture)} Updating of company data has started";

            await _pipelineStepLogService.UpdatePipelineStepLogMessage(_connectionCredentials, _executionID,
                _step.PipelineID, _step.StepID, logMessage);

            var dataSourceId = stepDetails.DataSourceID;
            var connector = stepDetails.Connector;
            var companies = await FetchCompanies(dataSourceId, connector);

            // Where is lazy, so the Count in the finish message enumerates companies again and
            // counts matches, not successful posts.
            var companiesToUpdate = companies.Where(company => _step.StepCompanyIDs.Contains(company.CompanyID));
            foreach (var company in companiesToUpdate)
            {
                company.DataSourceID = dataSourceId;
                await _companyService.PostCompany(_connectionCredentials, company);
            }

            var logMessage2 =
                $"\n{DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture)} Updating of company data has finished. Total companies processed: {companiesToUpdate.Count()}";

            await _pipelineStepLogService.UpdatePipelineStepLogMessage(_connectionCredentials, _executionID,
                _step.PipelineID, _step.StepID, logMessage2);
        }

        /// <summary>
        /// Example: the source reports A, B and C and the step lists B, D and B; the result is [B],
        /// because Intersect drops duplicates, and one skip line is logged for D.
        /// </summary>
        private async Task<string[]> FetchOnlyAvailableCompanies(EtlStepDetails stepDetails)
        {
            var companies = await FetchCompanies(stepDetails.DataSourceID, stepDetails.Connector);
            var availableCompanyIds = companies.Select(company => company.CompanyID)
                .Intersect(_step.StepCompanyIDs)
                .ToArray();


            var inputtedCompanyIds = _step.StepCompanyIDs;
            // Except also returns distinct IDs, so a missing ID listed twice is logged once.
            var nonexistentCompanyIds = inputtedCompanyIds.Except(companies.Select(company => company.CompanyID));

            foreach (var companyId in nonexistentCompanyIds)
            {
                await _pipelineStepLogService.UpdatePipelineStepLogMessage(_connectionCredentials, _executionID,
                    _step.PipelineID, _step.StepID,
                    $"\n{DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture)} Company ID: {companyId} has been skipped because it is no longer available (either temporarily or permanently). ");
            }

            return availableCompanyIds;
        }

        /// <summary>
        /// Reads _connectionCredentials, so it depends on StartStep having set them. Returns an
        /// empty sequence, not null, when the resolver yields no adapter.
        /// </summary>
        public async Task<IEnumerable<Company>> FetchCompanies(string dataSourceId, SourceSystemDTO connector)
        {
            var dataSource = await _dataSourceService.GetDataSource(_connectionCredentials, dataSourceId);
            var dataSourceResolver = _dataSourceResolverFactory.GetDataSourceResolver();
            var dataSourceAdapter = dataSourceResolver.ResolveDataSource(dataSource);

            if (dataSourceAdapter == null)
            {
                return Array.Empty<Company>();
            }
                
            // Companies are requested from the adapter by the connector's ShortName.
            var companies = await dataSourceAdapter.GetAllCompaniesAsync(_connectionCredentials, connector.ShortName);
            return companies;
        }

        private async Task<string> RunSQLDataExtractionJobAsync(PipelineStep step, EtlStepDetails etlStepDetails, string[] companyIds)
        {
            // Only the text before the first semicolon is used, so "Finance;Extra" gives
            // "Finance"; with no semicolon the whole string is kept.
            var moduleName = GetModuleOfCurrentStep(step).Split(";")[0];
            // With generic delete on, neither delegate runs here; both run only when the base
            // DeleteIntegrationData invokes them, and its string result becomes the step status.
            return _genericDeleteEnabled
                ? await DeleteIntegrationData(
                    () => _dataDeletionHandler.DeleteIntegrationData(new DeleteIntegrationValuesModel
                    {
                        Solution = moduleName,
                        CompanyKeys = GetCompanyKeysOfCurrentStep(step, companyIds),
                        PeriodFrom = etlStepDetails.PeriodStart,
                        PeriodTo = etlStepDetails.PeriodEnd,
                        MasterDataOnly = etlStepDetails.OnlyMasterData,
                        PipelineStep = step,
                        ExecutionID = _executionID,
                        IsDeltaloadBool = etlStepDetails.DeltaLoadEnabled
                    }, _connectionCredentials, step, _executionID, _cancellationTokenSource.Token),
                    () => SQLDataExtractionAsync(etlStepDetails, moduleName, companyIds))
                : await SQLDataExtractionAsync(etlStepDetails, moduleName, companyIds);
        }


        /// <summary>
        /// Returns "Finished" when post-bulkload is off; otherwise it returns the status string
        /// from ExecutePostBulkLoadProcedure.
        /// </summary>
        private async Task<string> SQLDataExtractionAsync(EtlStepDetails etlStepDetails, string moduleName,
            string[] companyIds)
        {
            await ThrowIfCancellationRequested(_connectionCredentials, _executionID, _cancellationTokenSource);

            var logMessage = "\n ------------------- \n" +
                             $"{DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture)} SQL Data Extraction started ";
            
            // Update the log message
            await _pipelineStepLogService.UpdatePipelineStepLogMessage(_connectionCredentials, _executionID, _step.PipelineID, _step.StepID, logMessage);
            
            // run extraction
            try
            {
                await ThrowIfCancellationRequested(_connectionCredentials, _executionID, _cancellationTokenSource);

                // The data source is read again here instead of being passed in from StartStep.
                var datasource = await _dataSourceService.GetDataSource(_connectionCredentials, etlStepDetails.DataSourceID);

                await ThrowIfCancellationRequested(_connectionCredentials, _executionID, _cancellationTokenSource);

                await _sqlDataExtractionService.ExecuteSqlDataExtractionAsync(
                     datasource,
                     moduleName, companyIds, _step, etlStepDetails, _connectionCredentials, _executionID);

                await ThrowIfCancellationRequested(_connectionCredentials, _executionID, _cancellationTokenSource);
            }
            catch (Exception e)
            {
                Log.Error("Error in SQL Data Extraction: ", e);
                throw new ApplicationException("SQL Data Extraction finished with errors: ", e);
            }

            logMessage =
                $"\n {DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture)} SQL Data Extraction finished";

            // Update the log message
            if (!_postBulkloadOperationEnabled)
            {
                await _pipelineStepLogService.UpdatePipelineStepLogStatusAndMessage(_connectionCredentials, _executionID,
                    _step.PipelineID, _step.StepID, ConvertReturnCodeToLogStatus(200), logMessage);
                // Return a resulting message
                return "Finished";
            }

            // With post-bulkload on, only the message is written here; the final status comes from
            // ExecutePostBulkLoadProcedure.
            await _pipelineStepLogService.UpdatePipelineStepLogMessage(_connectionCredentials, _executionID,
                _step.PipelineID, _step.StepID, logMessage);
            string postLoadExecutionStatus = await ExecutePostBulkLoadProcedure(companyIds);
            // Return a resulting message
            return postLoadExecutionStatus;
        }
    }
}
