/*
 * Declares queuing of scheduled and manual runs from TaskSettings, plus testing a single step.
 * Unlike IProcessService.TestStep, no cancellation source is passed.
 */
using RENLAREL.Models;
using RENLAREL.Models.Integration;
using RENLAREL.Models.Integration.Pipelines;

namespace RENLAREL.Services.Integration.Pipelines.PipelineHandler
{
    public interface IPipelineHandler
    {
        Task EnqueueScheduledTask(TaskSettings settings);
        Task EnqueueManualTask(TaskSettings settings);

        Task<PipelineExecutionResult> TestStep(ConnectionCredentials connectionCredentials, PipelineStep step);
    }
}
