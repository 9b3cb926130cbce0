/*
 * Declares pipeline storage: listing, fetching by ID, saving, copying, moving and deleting. Each
 * method is asynchronous and tied to ConnectionCredentials, and the writes return
 * ExecuteSqlCommandResult.
 */
using RENLAREL.Models;
using RENLAREL.Models.Integration.Pipelines;
using System.Collections.Generic;

namespace RENLAREL.Services.Integration.Pipelines
{
    public interface IPipelineService
    {
        Task<IReadOnlyCollection<Pipeline>> GetAllPipelines(ConnectionCredentials connectionCredentials);

        Task<Pipeline> GetPipeline(ConnectionCredentials connectionCredentials, string pipelineID);

        Task<ExecuteSqlCommandResult> PostPipeline(ConnectionCredentials connectionCredentials, Pipeline pipeline);

        /// <summary>
        /// Copy and move take their own request models rather than a pipeline ID.
        /// </summary>
        Task<ExecuteSqlCommandResult> CopyPipeline(ConnectionCredentials connectionCredentials, CopyPipelineModel model);

        Task<ExecuteSqlCommandResult> MovePipeline(ConnectionCredentials connectionCredentials, MovePipelineModel model);

        Task<ExecuteSqlCommandResult> DeletePipeline(ConnectionCredentials connectionCredentials, string pipelineID);
    }
}
