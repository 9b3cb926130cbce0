/*
 * Declares schedule storage for pipelines: listing all schedules or those of one pipeline, and
 * fetching, saving and deleting one. A single schedule is addressed by pipeline ID and schedule ID
 * together.
 */
using RENLAREL.Models;
using RENLAREL.Models.Integration.Pipelines;
using System.Collections.Generic;

namespace RENLAREL.Services.Integration.Pipelines
{
    public interface IPipelineScheduleService
    {
        Task<IReadOnlyCollection<PipelineSchedule>> GetAllSchedulesInDatabase(ConnectionCredentials connectionCredentials);

        Task<IReadOnlyCollection<PipelineSchedule>> GetSchedulesOfPipeline(ConnectionCredentials connectionCredentials, string pipelineID);

        Task<PipelineSchedule> GetSchedule(ConnectionCredentials connectionCredentials, string pipelineID, string scheduleID);

        /// <summary>
        /// Unlike fetch and delete, saving takes the whole schedule object instead of the ID pair.
        /// </summary>
        Task<ExecuteSqlCommandResult> PostSchedule(ConnectionCredentials connectionCredentials, PipelineSchedule schedule);

        Task<ExecuteSqlCommandResult> DeleteSchedule(ConnectionCredentials connectionCredentials, string pipelineID, string scheduleID);
    }
}
