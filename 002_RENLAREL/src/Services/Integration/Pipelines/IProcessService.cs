/*
 * Shared contract for step runners. StartStep runs a step under an execution ID, and TestStep runs
 * one without it. Both return PipelineExecutionResult and take a CancellationTokenSource, but
 * their parameter orders differ.
 */
using RENLAREL.Models;
using RENLAREL.Models.Integration.Pipelines;

namespace RENLAREL.Services.Integration.Pipelines
{
    public interface IProcessService
    {
        Task<PipelineExecutionResult> StartStep(PipelineStep step, ConnectionCredentials connectionCredentials, string executionID, CancellationTokenSource cancellationToken);

        Task<PipelineExecutionResult> TestStep(ConnectionCredentials connectionCredentials, PipelineStep step, CancellationTokenSource cancellationTokenSource);
    }
}
