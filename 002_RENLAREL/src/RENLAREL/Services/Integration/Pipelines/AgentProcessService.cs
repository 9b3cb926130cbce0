using RENLAREL.Models;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Models.Integration.StepDetails;

namespace RENLAREL.Services.Integration.Pipelines
{
    /// <summary>
    /// The "Agent" step: runs the data providing procedure of the step's module for the step's companies.
    /// </summary>
    public class AgentProcessService : PipelineStepServiceBase<AgentStepDetails>
    {
        private readonly IAgentService _agentService;
        private readonly IResponseService _responseService;

        public AgentProcessService(
            IAgentService agentService,
            IResponseService responseService,
            IPipelineLogService pipelineLogService,
            IPipelineStepLogService pipelineStepLogService,
            IUserPreferenceService userPreferenceService)
            : base(pipelineLogService, pipelineStepLogService, userPreferenceService)
        {
            _agentService = agentService;
            _responseService = responseService;
        }

        public override async Task<PipelineExecutionResult> StartStep(
            PipelineStep step,
            ConnectionCredentials connectionCredentials,
            string executionID,
            CancellationTokenSource cancellationTokenSource)
        {
            var result = await base.StartStep(step, connectionCredentials, executionID, cancellationTokenSource);

            await PostPipelineStepLog($"Running the agent of module '{_stepDetails.ModuleID}'");

            var statusCode = await _agentService.ExecuteAgentProcedure(new AgentExecutionOptions
            {
                ConnectionCredentials = _connectionCredentials,
                StepName = _step.StepName,
                ModuleID = _stepDetails.ModuleID,
                CompanyKeys = _stepDetails.CompanyKeys,
                CancellationTokenSource = _cancellationTokenSource,
                ExecutionTimeoutInSec = _executionTimeoutInSec,
                TokenCancellationCallback = async () => await ThrowIfCancellationRequested(),
                LogMessageCallback = async e => await PostPipelineStepLog(e)
            });

            result.ExecutionStatus = _responseService.IsSuccessStatusCode(statusCode) ? "Success" : "Error";
            await PostPipelineStepLog("Agent finished", statusCode);

            return result;
        }
    }
}
