/*
 * Runs one SQL-based ETL pipeline step from start to end. StartStep checks the step details and
 * that the data source is a database type, and can refresh company master data from the external
 * source. It then narrows the step's companies to those the source still offers. Next it runs a
 * chain: delete old data, run the connector queries, then the post-bulk-load procedure, with each
 * phase running only if the previous one succeeded. Finally it may trigger data providing through
 * the agent service. The connector module ID is cached in a field at the start of each run and
 * read by the later helpers, so it must be set before any of them runs.
 */
using RENLAREL.Exceptions;
using RENLAREL.Models;
using RENLAREL.Models.Connectors;
using RENLAREL.Models.Integration.Companies;
using RENLAREL.Models.Integration.DataSources;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Models.Integration.StepDetails;
using RENLAREL.Models.Integration.StepDetails.Etl;
using RENLAREL.Services.Integration.Companies;
using RENLAREL.Services.Integration.DataSources;
using Serilog;

namespace RENLAREL.Services.Integration.Pipelines;

public class EtlSqlProcessService : EtlPipelineStepServiceBase<EtlSqlStepDetails>
{
    private readonly IDataDeletionHandler _dataDeletionHandler;
    private readonly ISqlDataExtractionService _sqlDataExtractionService;
    private readonly IDataSourceService _dataSourceService;
    private readonly IDataSourceResolverFactory _dataSourceResolverFactory;
    private readonly IAgentService _agentService;
    private readonly IResponseService _responseService;
    private string _connectorModuleID;

    public EtlSqlProcessService(IDataDeletionHandler dataDeletionHandler,
        IPipelineLogService pipelineLogService, IPipelineStepLogService pipelineStepLogService, ISqlDataExtractionService sqlDataExtractionService,
        IClusterConnector clusterConnector, IDataSourceService dataSourceService, ICompanyService companyService, IUserPreferenceService userPreferenceService,
        IDataSourceResolverFactory dataSourceResolverFactory, IAgentService agentService, IResponseService responseService)
        : base(clusterConnector, companyService, pipelineLogService, pipelineStepLogService, userPreferenceService)
    {
        _dataDeletionHandler = dataDeletionHandler;
        _sqlDataExtractionService = sqlDataExtractionService;
        _dataSourceService = dataSourceService;
        _dataSourceResolverFactory = dataSourceResolverFactory;
        _agentService = agentService;
        _responseService = responseService;
    }

    public override async Task<PipelineExecutionResult> StartStep(PipelineStep step, ConnectionCredentials connectionCredentials, string executionID, CancellationTokenSource cancellationTokenSource)
    {
        // The rest of this method reads inherited fields such as _stepDetails, _step and
        // _connectionCredentials rather than its own arguments, and reads them only after this
        // call.
        var result = await base.StartStep(step, connectionCredentials, executionID, cancellationTokenSource);

        var stepDetails = _stepDetails;
        if (stepDetails == null)
        {
            Log.Error("ETL step details of step {0} are empty.", _step.StepName);
            throw new RenlarelException("ETL step details of step " + _step.StepName + " are empty.");
        }

        await ThrowIfCancellationRequested();

        // This must be set before any helper runs. FetchCompanies, the deletion request,
        // extraction, post-bulk-load and data providing all read this field.
        _connectorModuleID = stepDetails.Connector.ModuleID;
        var dataSource = await _dataSourceService.GetDataSource(_connectionCredentials, stepDetails.DataSourceID);
        await ThrowIfCancellationRequested();
        // A null data source gives a null source type, which also fails this check. A missing
        // source is therefore reported as an incorrect type.
        if (!IsDatabaseDatasource(dataSource?.SourceType))
        {
            Log.Error("Source type {0} is incorrect for ETL step.", dataSource?.SourceType);
            throw new RenlarelException("Source type " + dataSource?.SourceType + " is incorrect for ETL step.");
        }

        if (stepDetails.UpdateCompanies)
        {
            await UpdateListOfCompanies(stepDetails);
        }

        // When UpdateCompanies is true, the external company list is fetched twice: once for the
        // update and again here.
        var availableCompanyIds = await FetchOnlyAvailableCompanies(stepDetails);

        // Extraction runs even when no company is available. The empty array is passed on as is;
        // because it is not null, GetCompanyKeysOfCurrentStep does not fall back to the step's
        // full list.
        result.ExecutionStatus = await RunSQLDataExtractionJobAsync(_step, stepDetails, availableCompanyIds);

        // Data providing runs only after a successful extraction chain. Any ExecuteDataProviding
        // value other than "No", including null, enters here.
        if (result.ExecutionStatus == "Success" && _stepDetails.ExecuteDataProviding != "No")
        {
            int executeDataProvidingStatusCode = await ExecuteDataProviding();
            // The agent's numeric result overwrites the extraction status. A 404 also gets an
            // error message naming the module.
            result.ExecutionStatus = _responseService.IsSuccessStatusCode(executeDataProvidingStatusCode) ? "Success" : "Error";

            if (executeDataProvidingStatusCode == 404)
            {
                result.ErrorMessage = $"No data providing procedure for the module {_connectorModuleID} available.";
            }
        }

        return result;
    }

    private static bool IsDatabaseDatasource(string sourceType)
    {
        // The match is exact and case-sensitive, so "mssql" or null is rejected.
        return sourceType == "MSSQL" || sourceType == "ORACLE" || sourceType == "ODBC";
    }

    private async Task UpdateListOfCompanies(EtlStepDetails stepDetails)
    {
        await PostPipelineStepLog("Updating company master data");

        var dataSourceId = stepDetails.DataSourceID;
        var connector = stepDetails.Connector;

        var updatedCompanies = await FetchCompanies(dataSourceId, connector);

        // Only companies the step already lists are written back. Companies that are new at the
        // source are not added.
        List<Company> companiesToUpdate = updatedCompanies.Where(company => _step.StepCompanyIDs.Contains(company.CompanyID)).ToList();

        foreach (Company company in companiesToUpdate)
        {
            // Each company is tagged with this step's data source before posting.
            // ExecuteDataProviding later filters on that value.
            company.DataSourceID = dataSourceId;
            await _companyService.PostCompany(_connectionCredentials, company);
        }

        string phaseStatus = $"Updating company master data finished. Updated companies: {companiesToUpdate.Count}";
        await PostPipelineStepLog(phaseStatus);
    }

    private async Task<string[]> FetchOnlyAvailableCompanies(EtlStepDetails stepDetails)
    {
        var getCompanies = await FetchCompanies(stepDetails.DataSourceID, stepDetails.Connector);
        var getCompanyKeys = getCompanies.Select(company => company.CompanyID).ToList();
        var neededCompanyIds = _step.StepCompanyIDs;

        // Example: the source offers A and B and the step needs B and C. The result is [B], and C
        // gets one warning log. Intersect and Except also drop duplicate IDs.
        string[] availableCompanyIds = getCompanyKeys.Intersect(neededCompanyIds).ToArray();
        IEnumerable<string> skippedCompanyIds = neededCompanyIds.Except(getCompanyKeys);

        foreach (var skippedCompanyId in skippedCompanyIds)
        {
            await PostPipelineStepLog($"Company ID: {skippedCompanyId} has been skipped because it is no longer available (either temporarily or permanently).", PipelineStepLogLevel.WARNING);
        }

        return availableCompanyIds;
    }

    private async Task<IEnumerable<Company>> FetchCompanies(string dataSourceId, ConnectorBase connector)
    {
        var dataSource = await _dataSourceService.GetDataSource(_connectionCredentials, dataSourceId);
        var dataSourceResolver = _dataSourceResolverFactory.GetDataSourceResolver();

        var externalDatasource = await dataSourceResolver.ResolveDataSource(_connectionCredentials, dataSource);

        // If the source cannot be resolved, an empty list is returned. Every step company is then
        // logged as skipped and the available list is empty.
        if (externalDatasource == null)
            return Array.Empty<Company>();

        var companies = await externalDatasource.GetAllCompaniesAsync(_connectionCredentials, connector.SourceSystemID, _connectorModuleID);

        return companies;
    }

    private async Task<string> RunSQLDataExtractionJobAsync(PipelineStep step,
        EtlStepDetails etlStepDetails, string[] companyIds)
    {

        // Deletion covers the module, the available companies and the period from the fixed start
        // to PeriodEnd. Extraction is passed as the success callback, so its status becomes the
        // step status; that status ends with the post-bulk-load result.
        var statusCode = await DeleteIntegrationData(
            async () =>
            {
                var deletionResult = await _dataDeletionHandler.DeleteIntegrationData(
                    new()
                    {
                        Module = _connectorModuleID,
                        CompanyKeys = GetCompanyKeysOfCurrentStep(step, companyIds),
                        PeriodFrom = etlStepDetails.GetFixedPeriodStart(),
                        PeriodTo = etlStepDetails.PeriodEnd
                    },
                    _connectionCredentials,
                    step,
                    _executionID,
                    _cancellationTokenSource.Token);

                return deletionResult;
            },
            async () =>
            {
                var dataExtractionResult = await SQLDataExtractionAsync(etlStepDetails, _connectorModuleID, companyIds);

                return dataExtractionResult;
            });

        return statusCode;
    }

    private async Task<string> SQLDataExtractionAsync(EtlStepDetails etlStepDetails, string moduleName, string[] companyIds)
    {
        await ThrowIfCancellationRequested();
        await PostPipelineStepLog("Executing connector queries");
        string phaseStatus;
        DataSource datasource;
        try
        {
            await ThrowIfCancellationRequested();
            // The data source is looked up again here instead of reusing the one StartStep
            // fetched.
            datasource = await _dataSourceService.GetDataSource(_connectionCredentials, etlStepDetails.DataSourceID);
            await ThrowIfCancellationRequested();

            await _sqlDataExtractionService.ExecuteSqlDataExtractionAsync(datasource, moduleName, companyIds, _step,
                etlStepDetails, _connectionCredentials, _executionID, _cancellationTokenSource);
            await ThrowIfCancellationRequested();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error in SQL Data Extraction: ");
            throw;
        }

        phaseStatus = "Executing connector queries finished";
        await PostPipelineStepLog(phaseStatus);

        // Post-bulk-load runs only if extraction did not throw, and its status is what this chain
        // returns.
        string statusCode = await ExecutePostBulkLoadProcedure(_connectorModuleID, companyIds);

        return statusCode;
    }

    private async Task<int> ExecuteDataProviding()
    {
        await PostPipelineStepLog("Data providing");
        string[] companyKeys;
        var companies = await _companyService.GetAllCompanies(_connectionCredentials);

        // "AllCompanies" and unknown values both send no company keys, but only "AllCompanies"
        // sets FullRebuild. "SelectedCompanies" keeps companies listed in the step that also
        // belong to this step's data source, and sends their CompanyKey rather than their
        // CompanyID.
        switch (_stepDetails.ExecuteDataProviding)
        {
            case "AllCompanies":
                companyKeys = Array.Empty<string>();
                break;
            case "SelectedCompanies":
                companyKeys = companies
                    .Where(company => _step.StepCompanyIDs.Contains(company.CompanyID) && company.DataSourceID == _stepDetails.DataSourceID)
                    .Select(company => company.CompanyKey)
                    .ToArray();
                break;
            default:
                companyKeys = Array.Empty<string>();
                break;
        }

        // The callbacks let the agent service check for cancellation and write to this step's log
        // while the procedure runs.
        AgentExecutionOptions agentExecutionOptions = new AgentExecutionOptions
        {
            ConnectionCredentials = _connectionCredentials,
            StepName = _step.StepName,
            CompanyKeys = companyKeys,
            CancellationTokenSource = _cancellationTokenSource,
            ExecutionTimeoutInSec = _executionTimeoutInSec,
            ModuleID = _connectorModuleID,
            FullRebuild = _stepDetails.ExecuteDataProviding == "AllCompanies",
            TokenCancellationCallback = async () => await ThrowIfCancellationRequested(),
            LogMessageCallback = async e => await PostPipelineStepLog(e)
        };

        // The raw result is returned without conversion; StartStep uses the response service to
        // decide whether it counts as success.
        var result = await _agentService.ExecuteAgentProcedure(agentExecutionOptions);

        await PostPipelineStepLog("Data providing finished");

        return result;
    }
}
