using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.SqlServer.Management.Smo.Agent;
using RENLAREL.Extensions;
using RENLAREL.Models;
using RENLAREL.Models.Integration.Pipelines;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RENLAREL.Services.Integration.Pipelines;

/// <summary>
/// Reads, writes and deletes pipeline schedules through stored procedures, passing the caller's
/// connection credentials straight through.
/// </summary>
public class PipelineScheduleService : IPipelineScheduleService
{
    // Member Variables

    private readonly IClusterConnector _clusterConnector;

    // Constructors

    public PipelineScheduleService(
        IClusterConnector clusterConnector
    )
    {
        _clusterConnector = clusterConnector;
    }

    // Member Functions

    /// <summary>
    /// Gets all of the schedules present in the database using the given store procedure and credentials.
    /// </summary>
    /// <returns>A list of all the pipeline schedules</returns>
    public async Task<IReadOnlyCollection<PipelineSchedule>> GetAllSchedulesInDatabase(
        ConnectionCredentials connectionCredentials
    )
    {
        var schedules = await GetSchedules(connectionCredentials)
            .ToData();

        return schedules;
    }

    /// <summary>
    /// Gets the schedules for a given pipeline.
    /// </summary>
    /// <param name="connectionCredentials"></param>
    /// <param name="pipelineID">The ID of the pipeline whose schedules are wanted</param>
    /// <returns>A list of schedules of the pipeline</returns>
    public async Task<IReadOnlyCollection<PipelineSchedule>> GetSchedulesOfPipeline(
        ConnectionCredentials connectionCredentials,
        string? pipelineID
    )
    {
        // return an empty list if given id is null
        if (string.IsNullOrEmpty(pipelineID))
        {
            // Returns an empty list rather than null, unlike GetSchedule, so callers can enumerate
            // the result without a null check.
            return new List<PipelineSchedule>();
        }

        var schedules = await GetSchedules(connectionCredentials, pipelineID)
            .ToData();

        return schedules;
    }

    /// <summary>
    /// Gets a schedule for the given pipeline using the schedule id.
    /// </summary>
    /// <param name="connectionCredentials"></param>
    /// <param name="pipelineID">The ID of the pipeline that the schedule belongs to</param>
    /// <param name="scheduleID">The ID of the schedule to get</param>
    /// <returns>The schedule with the given id</returns>
    public async Task<PipelineSchedule?> GetSchedule(
        ConnectionCredentials connectionCredentials,
        string? pipelineID,
        string? scheduleID
    )
    {
        // return null if no arguments are provided
        if (string.IsNullOrEmpty(pipelineID) || string.IsNullOrEmpty(scheduleID))
        {
            return null;
        }

        // Filters by both IDs in the procedure. If several rows come back, the first one is used.
        var schedule = await GetSchedules(connectionCredentials, pipelineID, scheduleID)
            .FirstOrDefault();

        return schedule;
    }

    /// <summary>
    /// Updates the database using given pipeline schedule.
    /// </summary>
    /// <param name="connectionCredentials"></param>
    /// <param name="schedule">The pipeline schedule to take values from</param>
    /// <returns>Object with execution result details</returns>
    public async Task<ExecuteSqlCommandResult> PostSchedule(
            ConnectionCredentials connectionCredentials,
            PipelineSchedule schedule
        )
    {
        // Changes the caller's schedule object in place before the procedure is called. The caller
        // sees the converted date afterwards.
        schedule.ScheduleDetails.SingleExecutionDate = schedule.ScheduleDetails.SingleExecutionDate.ToUniversalTime();

        // A null ScheduleID is sent as "*".
        var result = await _clusterConnector.ExecuteAsync(
            connectionCredentials,
            operation: "system.spPOST_PipelineSchedule",
            parameters: new
            {
                pipelineID = schedule.PipelineID,
                scheduleID = schedule.ScheduleID ?? "*",
                scheduleName = schedule.ScheduleName,
                scheduleDescription = schedule.ScheduleDescription,
                scheduleDetailsJSON = schedule.ScheduleDetailsJSON,
                active = schedule.Active
            },
            new SqlCommandOutputParams[1]
        );

        return result;
    }

    /// <summary>
    /// Deletes the given pipeline schedule by posting the data in the store procedure to the database.
    /// </summary>
    /// <param name="connectionCredentials"></param>
    /// <param name="pipelineID">The ID of the pipeline that the schedule belongs to</param>
    /// <param name="scheduleID">The ID of the schedule to delete</param>
    /// <returns>Object with execution result details</returns>
    public async Task<ExecuteSqlCommandResult> DeleteSchedule(
        ConnectionCredentials connectionCredentials,
        string pipelineID,
        string scheduleID
    )
    {
        // No output parameters are requested here, unlike PostSchedule.
        var result = await _clusterConnector.ExecuteAsync(
            connectionCredentials,
            operation: "system.spDELETE_PipelineSchedule",
            parameters: new
            {
                pipelineID,
                scheduleID
            }
        );

        return result;
    }

    /// <summary>
    /// Gets a collection of schedules from the database using the parameters of the store procedure.
    /// </summary>
    /// <param name="connectionCredentials"></param>
    /// <param name="pipelineID">The ID of the pipeline to get schedules for</param>
    /// <param name="scheduleID">The ID of the schedule to get (leave null to get all the schedules of pipeline)</param>
    /// <returns>The schedules of a given pipeline with the given optional schedule id</returns>
    private async Task<GetStoredProcedureResult<IReadOnlyCollection<PipelineSchedule>>> GetSchedules(
        ConnectionCredentials connectionCredentials,
        string? pipelineID = null,
        string? scheduleID = null
    )
    {
        // Null IDs are sent as empty strings. Calling with neither ID is how all schedules are
        // fetched, and calling with only pipelineID fetches all schedules of that pipeline.
        var result = await _clusterConnector.GetCollection<PipelineSchedule>(
            connectionCredentials,
            operation: "system.spGET_PipelineSchedules",
            parameters: new
            {
                pipelineID = pipelineID ?? string.Empty,
                scheduleID = scheduleID ?? string.Empty
            }
        );

        return result;
    }
}
