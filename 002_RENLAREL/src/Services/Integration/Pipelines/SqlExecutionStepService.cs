/*
 * Runs one pipeline step consisting of a single SQL command, with global parameters injected,
 * through the cluster connector. StartStep starts the step in the base class, runs the command
 * with the step's timeout and token, and turns the outcome into a Success or Error status.
 * TestStep runs the same command but returns the exception message in the result instead of
 * writing it to the step log.
 */
using Microsoft.Data.SqlClient;
using RENLAREL.Exceptions;
using RENLAREL.Models;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Models.Integration.StepDetails;

namespace RENLAREL.Services.Integration.Pipelines
{
    public class SqlExecutionStepService : PipelineStepServiceBase<SqlExecutionStepDetails>
    {
        private readonly IClusterConnector _clusterConnector;
        private readonly IResponseService _responseService;
        private readonly IGlobalParametersService _globalParametersService;

        public SqlExecutionStepService(
            IClusterConnector clusterConnector,
            IPipelineLogService pipelineLogService,
            IResponseService responseService,
            IPipelineStepLogService pipelineStepLogService,
            IUserPreferenceService userPreferenceService,
            IGlobalParametersService globalParametersService) 
            : base(pipelineLogService, pipelineStepLogService, userPreferenceService)
        {
            _clusterConnector = clusterConnector;
            _responseService = responseService;
            _globalParametersService = globalParametersService;
        }

        public override async Task<PipelineExecutionResult> StartStep(
            PipelineStep step,
            ConnectionCredentials connectionCredentials,
            string executionID,
            CancellationTokenSource cancellationTokenSource)
        {
            var stepExecutionResult = await base.StartStep(step, connectionCredentials, executionID, cancellationTokenSource);

            // Passes the base class's _executionID, so the info-message handler in
            // ExecuteSqlCommand is registered only when that field is not null.
            var executionResult = await ExecuteSqlCommand(_connectionCredentials, _executionID);

            stepExecutionResult.ExecutionStatus = _responseService.IsSuccessStatusCode(executionResult) ? "Success" : "Error";            

            return stepExecutionResult;
        }

        /// <summary>
        /// The result of base.TestStep is discarded; only the outcome of TestExecuteSqlCommand is
        /// returned.
        /// </summary>
        public override async Task<PipelineExecutionResult> TestStep(
            ConnectionCredentials connectionCredentials,
            PipelineStep step,
            CancellationTokenSource cancellationTokenSource)
        {
            await base.TestStep(connectionCredentials, step, cancellationTokenSource);

            var executionResult = await TestExecuteSqlCommand(connectionCredentials);

            return executionResult;
        }

        private async Task<int> ExecuteSqlCommand(ConnectionCredentials connectionCredentials, string executionID = null)
        {
            var executionResult = 200;

            var sqlCommand = await _globalParametersService.InjectGlobalParameters(connectionCredentials, _stepDetails.SqlCommand);

            await ThrowIfCancellationRequested();

            // SQL info messages go to the step log only during a run that has an execution ID.
            if (executionID is not null)
                _clusterConnector.SetSqlInfoMessageHandler(base.PostPipelineStepLog);

            await ThrowIfCancellationRequested();

            try
            {
                await _clusterConnector.ExecuteNonQueryAsync(connectionCredentials, sqlCommand, _executionTimeoutInSec, _cancellationTokenSource.Token);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error when executing sql command of pipeline step {StepName}", _step.StepName);

                // An execution timeout escapes as an exception. Every other failure is written to
                // the step log at ERROR and turns the result into 500, which StartStep reports as
                // Error.
                ExecutionTimeoutExpiredException.RethrowIfExecutionTimeoutExpired(ex);

                await PostPipelineStepLog(ex.Message, PipelineStepLogLevel.ERROR);

                executionResult = 500;
            }

            // Checked again after the command, so a cancellation requested while it ran is acted
            // on before the result is returned.
            await ThrowIfCancellationRequested();

            return executionResult;
        }

        private async Task<PipelineExecutionResult> TestExecuteSqlCommand(ConnectionCredentials connectionCredentials)
        {
            var executionResult = new PipelineExecutionResult()
            {
                ExecutionStatus = "Success"
            };

            // There are no cancellation checks or info-message handler here. Any exception,
            // timeouts included, becomes an Error status carrying the exception's message.
            var sqlCommand = await _globalParametersService.InjectGlobalParameters(connectionCredentials, _stepDetails.SqlCommand);

            try
            {
                await _clusterConnector.ExecuteNonQueryAsync(connectionCredentials, sqlCommand, _executionTimeoutInSec, _cancellationTokenSource.Token);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error when executing sql command of pipeline step {StepName}", _step.StepName);
                executionResult.ExecutionStatus = "Error";
                executionResult.ErrorMessage = ex.Message;
            }

            return executionResult;
        }
    }
}
