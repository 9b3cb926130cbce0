/*
 * Base class for ETL pipeline steps that supplies shared follow-up work. It deletes integration
 * data through a caller-supplied delegate, runs the agent.pPostBulkload stored procedure, maps
 * return codes to step-log statuses, and writes Pentaho job status to Serilog. Derived classes
 * must set _connectionCredentials, _executionID, _cancellationTokenSource and _step before calling
 * DeleteIntegrationData or ExecutePostBulkLoadProcedure. Both methods read those fields for their
 * cancellation checks and step-log writes.
 */
namespace RENLAREL.Services.Integration.Pipeline
{
    using System;
    using System.Collections.Generic;
    using System.Dynamic;
    using System.Globalization;
    using System.Threading;
    using System.Threading.Tasks;
    using RENLAREL.Models;
    using RENLAREL.Models.Integration.Pipelines;
    using RENLAREL.Models.Integration.StepDetails;
    using RENLAREL.Services.Integration.Companies;
    using RENLAREL.Services.Integration.Pipelines;
    using Serilog;
    

    public class EtlPipelineStepServiceBase : PipelineStepServiceBase
    {
        #region properties
        protected IClusterConnector _clusterConnector;
        protected ICompanyService _companyService;
        protected IPipelineLogService _pipelineLogService;
        protected IPipelineStepLogService _pipelineStepLogService;
        protected IUserPreferenceService _userPreferenceService;

        protected ConnectionCredentials _connectionCredentials;
        protected CancellationTokenSource _cancellationTokenSource;
        protected PipelineStep _step;
        protected string _executionID;

        protected bool _genericDeleteEnabled = true;
        protected bool _postBulkloadOperationEnabled = true;
        #endregion

        #region ctor
        public EtlPipelineStepServiceBase(IClusterConnector clusterConnector,
            ICompanyService companyService,
            IPipelineLogService pipelineLogService,
            IPipelineStepLogService pipelineStepLogService,
            IUserPreferenceService userPreferenceService)
            : base(pipelineLogService)
        {
            _clusterConnector = clusterConnector;
            _companyService = companyService;
            _pipelineLogService = pipelineLogService;
            _pipelineStepLogService = pipelineStepLogService;
            _userPreferenceService = userPreferenceService;
        }
        #endregion

        #region public methods
        /// <summary>
        /// Codes up to 299, including negative ones, count as success, and anything higher counts
        /// as errors. For example, 200 gives "Finished" and 300 gives "Finished (with errors)".
        /// </summary>
        public string ConvertReturnCodeToLogStatus(int returnCode)
        {
            return returnCode <= 299 ? "Finished" : "Finished (with errors)";
        }

        public string GetModuleOfCurrentStep(PipelineStep step)
        {
            // A module ID of "M1" gives "M1;", while a null step or an empty module ID gives "".
            return !string.IsNullOrEmpty(step?.ModuleID) ? step?.ModuleID + ";" : "";
        }

        /// <summary>
        /// Explicit company IDs replace the step's own selection. The step details must be
        /// EtlStepDetails so that DataSourceID can be read.
        /// </summary>
        public string GetCompanyKeysOfCurrentStep(PipelineStep step, string[] companyIds = null)
        {
            var stepDetails = step.StepDetails as EtlStepDetails;
            var companySelection = companyIds ?? step.StepCompanyIDs;
            var companyKeysString = _companyService.GetCompanyKeysString(companySelection, stepDetails!.DataSourceID);

            return companyKeysString;
        }

        /// <summary>
        /// Logs the start, runs the delete delegate between cancellation checks, then logs the
        /// outcome. Any exception, including a cancellation thrown by the checks inside try, is
        /// wrapped in ApplicationException. On success with a callback, the callback's result is
        /// returned and the step-log status is not written here. Otherwise the mapped status is
        /// stored.
        /// </summary>
        public async Task<string> DeleteIntegrationData(Func<Task<int>> DeleteFunction, Func<Task<string>> DeletionFinishedCallback)
        {
            await ThrowIfCancellationRequested(_connectionCredentials,
                _executionID,
                _cancellationTokenSource);

            // Timestamps use local time formatted with the invariant culture, and newLine false
            // means the message supplies its own leading line breaks.
            var message = "\n ------------------- \n " + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture) + " Data deletion started";

            await _pipelineStepLogService.UpdatePipelineStepLogMessage(
                this._connectionCredentials,
                this._executionID,
                this._step.PipelineID,
                this._step.StepID,
                message,
                newLine: false);

            int returnCode;
            try
            {
                await ThrowIfCancellationRequested(_connectionCredentials,
                    _executionID,
                    _cancellationTokenSource);

                returnCode = await DeleteFunction.Invoke();

                await ThrowIfCancellationRequested(_connectionCredentials,
                    _executionID,
                    _cancellationTokenSource);
            }
            catch (Exception ex)
            {
                Log.Error("Error when deleting old values in database: ", ex);
                throw new ApplicationException("Data deletion finished with errors: ", ex);
            }

            var statusCode = ConvertReturnCodeToLogStatus(returnCode);
            message = "\n " + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
            message += statusCode.Equals("Finished")
                ? " Data deletion finished"
                : " Data deletion finished with errors";
            await _pipelineStepLogService.UpdatePipelineStepLogMessage(
                this._connectionCredentials,
                this._executionID,
                this._step.PipelineID,
                this._step.StepID,
                message,
                newLine: false);

            // The callback runs only after a successful deletion, and its return value replaces
            // the status.
            if (statusCode.Equals("Finished") && DeletionFinishedCallback != null)
            {
                statusCode = await DeletionFinishedCallback.Invoke();
                return statusCode;
            }

            await _pipelineStepLogService.UpdatePipelineStepLogStatus(
               this._connectionCredentials,
               this._executionID,
               this._step.PipelineID,
               this._step.StepID,
               statusCode);
            return statusCode;
        }

        /// <summary>
        /// Calls agent.pPostBulkload with the step's modules, company keys, a ProcessID of
        /// "&lt;PipelineID&gt;-&lt;executionID&gt;" and the step ID as SubProcessID. The timeout
        /// comes from the user preferences. The procedure's SQL info messages are streamed into the
        /// step log as they arrive. The mapped status and the final message are written together.
        /// </summary>
        public async Task<string> ExecutePostBulkLoadProcedure(string[] companyIds = null)
        {
            await ThrowIfCancellationRequested(_connectionCredentials,
                _executionID,
                _cancellationTokenSource);

            int returnCode;
            var message = "\n ------------------- \n " + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture) + " Post bulk load procedure started ";
            await _pipelineStepLogService.UpdatePipelineStepLogMessage(
                this._connectionCredentials,
                this._executionID,
                this._step.PipelineID,
                this._step.StepID,
                message,
                newLine: false);

            try
            {
                // The ExpandoObject is used through IDictionary so that the parameter names can be
                // added as strings, and Add throws on a duplicate key.
                IDictionary<string, object> expandoObject = new ExpandoObject();
                expandoObject.Add("Modules", this.GetModuleOfCurrentStep(this._step));
                expandoObject.Add("CompanyKeys", this.GetCompanyKeysOfCurrentStep(this._step, companyIds));
                expandoObject.Add("ProcessID", this._step.PipelineID + "-" + this._executionID);
                expandoObject.Add("SubProcessID", this._step.StepID);

                await ThrowIfCancellationRequested(_connectionCredentials,
                    _executionID,
                    _cancellationTokenSource);

                int executionTimeoutSec = _userPreferenceService.GetIntegrationTimeoutInSeconds(_connectionCredentials);

                await ThrowIfCancellationRequested(_connectionCredentials,
                    _executionID,
                    _cancellationTokenSource);

                // The handler is set on the shared connector before the call and is not reset
                // afterwards.
                _clusterConnector.SqlInfoMessageHandler = async message =>
                {
                    await _pipelineStepLogService.UpdatePipelineStepLogMessage(
                        this._connectionCredentials,
                        this._executionID,
                        this._step.PipelineID,
                        this._step.StepID,
                        message);
                };
                var executionResult = await this._clusterConnector.ExecuteAsync(this._connectionCredentials,
                    "agent.pPostBulkload",
                    expandoObject: expandoObject,
                    commandTimeoutSec: executionTimeoutSec,
                    cancellationTokenSource: _cancellationTokenSource);

                // The delay observes the token, so a cancellation during it throws and is wrapped
                // like any other failure.
                await Task.Delay(TimeSpan.FromSeconds(1), _cancellationTokenSource.Token);

                await ThrowIfCancellationRequested(_connectionCredentials,
                    _executionID,
                    _cancellationTokenSource);

                returnCode = executionResult.StatusCode;
            }
            catch (Exception ex)
            {
                Log.Error("Error in post bulk load procedure: ", ex);
                throw new ApplicationException("Post bulk load procedure finished with errors: ", ex);
            }

            var statusCode = ConvertReturnCodeToLogStatus(returnCode);
            message = "\n " + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
            message += statusCode.Equals("Finished")
                ? " Post bulk load procedure finished"
                : " Post bulk load procedure finished with errors";

            await _pipelineStepLogService.UpdatePipelineStepLogStatusAndMessage(
                this._connectionCredentials,
                this._executionID,
                this._step.PipelineID,
                this._step.StepID,
                statusCode,
                message,
                newLine: false);

            return statusCode;
        }

        /// <summary>
        /// Writes the job status at Warning level according to the Pentaho log-level preference.
        /// "Detailed" adds the job's log text, "StatusCode" writes only the status line, and any
        /// other value writes nothing.
        /// </summary>
        public void LogPentahoStatus(ConnectionCredentials connectionCredentials, PipelineStep step, string pentahoStatus, string pentahoLogText)
        {
            string logText = null;
            string pentahoLogLevel = _userPreferenceService.GetPentahoLogLevel(connectionCredentials);
            string result = $"Pentaho Job Status for '{connectionCredentials.ServerName}/{connectionCredentials.ClusterName}/{step.PipelineID}/{step.StepID}': {pentahoStatus}";
            if (pentahoLogLevel.Equals("Detailed"))
            {
                logText = $"{result}{Environment.NewLine}=== DETAILS ==={Environment.NewLine}{pentahoLogText}";
            }
            else if (pentahoLogLevel.Equals("StatusCode"))
            {
                logText = result;
            }

            if (!string.IsNullOrEmpty(logText))
            {
                Log.Warning(logText);
            }
        }
        #endregion
    }
}
