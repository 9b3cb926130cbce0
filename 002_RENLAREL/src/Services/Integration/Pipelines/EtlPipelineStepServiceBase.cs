/*
 * Shared ETL step behavior built on the generic pipeline step base. It turns numeric return codes
 * into log statuses, resolves the company key string for a step, and runs two logged phases:
 * deleting old integration data and running the post-bulk-load stored procedure. Both phases check
 * for cancellation around their awaited calls and post a start log, then an end log carrying the
 * return code. Any exception is logged and rethrown, so a failed phase ends without an end log.
 * DeleteIntegrationData takes its work as delegates, which lets a subclass chain a follow-up phase
 * that runs only after a successful deletion.
 */
using Microsoft.Data.SqlClient;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Models.Integration.StepDetails;
using RENLAREL.Models.Integration.StepDetails.Etl;
using RENLAREL.Services.Integration.Companies;
using ExpandoObject = System.Dynamic.ExpandoObject;

namespace RENLAREL.Services.Integration.Pipelines;

public class EtlPipelineStepServiceBase<T> : PipelineStepServiceBase<T> where T : IStepDetails
{
    protected IClusterConnector _clusterConnector;
    protected ICompanyService _companyService;

    public EtlPipelineStepServiceBase(IClusterConnector clusterConnector, ICompanyService companyService,
        IPipelineLogService pipelineLogService, IPipelineStepLogService pipelineStepLogService, IUserPreferenceService userPreferenceService)
        : base(pipelineLogService, pipelineStepLogService, userPreferenceService)
    {
        _clusterConnector = clusterConnector;
        _companyService = companyService;
    }

    /// <summary>
    /// Anything above 299 counts as an error: 200 gives "Success" and 404 gives "Error". Every code
    /// of 299 or lower gives "Success", including zero and negatives.
    /// </summary>
    protected string ConvertReturnCodeToLogStatus(int returnCode) => returnCode > 299 ? "Error" : "Success";

    /// <summary>
    /// A non-null companyIds wins over the step's own list, even when it is empty. step.StepDetails
    /// must be an EtlStepDetails; otherwise the cast yields null and reading DataSourceID throws.
    /// </summary>
    protected string GetCompanyKeysOfCurrentStep(PipelineStep step, string[] companyIds = null)
    {
        var etlSqlStepDetails = step.StepDetails as EtlStepDetails;
        return _companyService.GetCompanyKeysString(companyIds ?? step.StepCompanyIDs, etlSqlStepDetails.DataSourceID);
    }

    protected async Task<string> DeleteIntegrationData(
        Func<Task<int>> DeleteFunction,
        Func<Task<string>> DeletionFinishedCallback)
    {
        await ThrowIfCancellationRequested();
        string phaseStatus;
        await PostPipelineStepLog("Deleting old data");
        int returnCode;
        try
        {
            await ThrowIfCancellationRequested();
            returnCode = await DeleteFunction();
            await ThrowIfCancellationRequested();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error("Error when deleting old values in database: ", ex);
            throw;
        }

        var statusCode = ConvertReturnCodeToLogStatus(returnCode);
        phaseStatus = statusCode.Equals("Success") ? "Deleting old data finished" : "Data deletion finished with errors";
        await PostPipelineStepLog(phaseStatus, returnCode);

        // The callback runs only after a successful deletion, and its status replaces the deletion
        // status. A failed deletion therefore skips the follow-up work entirely and returns
        // "Error".
        if (statusCode.Equals("Success") && DeletionFinishedCallback != null)
        {
            statusCode = await DeletionFinishedCallback();
            return statusCode;
        }

        return statusCode;
    }

    protected async Task<string> ExecutePostBulkLoadProcedure(string moduleID, string[] companyIds = null)
    {
        await ThrowIfCancellationRequested();
        string phaseStatus;
        int executionReturn;

        await PostPipelineStepLog("Transferring master data");
        try
        {
            // The ExpandoObject is used as a name/value dictionary, so the procedure receives
            // parameters named Modules and CompanyKeys.
            IDictionary<string, object> parameters = new ExpandoObject();
            parameters.Add("Modules", moduleID);
            parameters.Add("CompanyKeys", GetCompanyKeysOfCurrentStep(_step, companyIds));

            await ThrowIfCancellationRequested();
            await ThrowIfCancellationRequested();
            // The handler is set before the call so SQL info messages printed by the procedure
            // reach the step log while it runs.
            _clusterConnector.SetSqlInfoMessageHandler(async e => await PostPipelineStepLog(e));
            var executionResult = await _clusterConnector.ExecuteAsync(_connectionCredentials, "agent.pPostBulkload", parameters, null, _executionTimeoutInSec, _cancellationTokenSource.Token);
            await ThrowIfCancellationRequested();

            executionReturn = executionResult.StatusCode;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error("Transferring master data finished with errors: {0}", ex);
            throw;
        }

        var statusCode = ConvertReturnCodeToLogStatus(executionReturn);
        phaseStatus = statusCode.Equals("Success") ? "Transferring master data finished" : "Transferring master data finished with errors";
        await PostPipelineStepLog(phaseStatus, executionReturn);
        return statusCode;
    }
}
