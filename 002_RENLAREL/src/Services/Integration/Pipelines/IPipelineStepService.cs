/*
 * Declares pipeline-step storage within a pipeline: listing, fetching by pipeline and step ID,
 * saving one or many, and copying.
 */
using RENLAREL.Models;
using RENLAREL.Models.Integration.Pipelines;

namespace RENLAREL.Services.Integration.Pipelines
{
    public interface IPipelineStepService
    {
        Task<List<PipelineStep>> GetAllPipelineSteps(ConnectionCredentials connectionCredentials, string pipelineID);

        Task<PipelineStep> GetPipelineStep(ConnectionCredentials connectionCredentials, string pipelineID, string stepID);

        Task<ExecuteSqlCommandResult> PostPipelineStep(ConnectionCredentials connectionCredentials, PipelineStep step);

        /// <summary>
        /// The batch save takes the pipeline ID separately and returns the resulting steps instead
        /// of a command result.
        /// </summary>
        Task<List<PipelineStep>> PostPipelineSteps(ConnectionCredentials connectionCredentials, PipelineStep[] steps, string pipelineId);

        Task<ExecuteSqlCommandResult> CopyPipelineStep(ConnectionCredentials connectionCredentials, CopyPipelineStepModel copyPipelineStepModel);
    }
}
