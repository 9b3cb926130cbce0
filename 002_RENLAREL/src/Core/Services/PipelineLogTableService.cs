/*
 * Builds the rows of a pipeline execution table from three sources: past runs read from the
 * pipeline log store since a given date, upcoming runs from the cluster's execution schedules, and
 * runs waiting in the pipeline handler's execution queue. Log records without a step ID become one
 * row per execution. Records with a step ID are grouped by execution ID and attached as that row's
 * step list. The returned list puts scheduled rows first, then queued rows, then past executions
 * with the newest first.
 */
using RENLAREL.DTOs;
using RENLAREL.Extensions;
using RENLAREL.Models;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Services.Integration.Pipelines;
using RENLAREL.Services.Integration.Pipelines.PipelineHandler;
using RENLAREL.Services.Schedulers.PipelineScheduler;

namespace RENLAREL.Services;

public class PipelineLogTableService : IPipelineLogTableService
{
    private readonly IPipelineService _pipelineService;
    private readonly IPipelineLogService _pipelineLogService;
    private readonly PipelineHandler _pipelineHandler;
    private readonly IPipelineSchedulerFactory _pipelineSchedulerFactory;
    private readonly IUserPreferenceService _userPreferenceService;

    public PipelineLogTableService(
        IPipelineService pipelineService,
        IPipelineLogService pipelineLogService,
        PipelineHandler pipelineHandler,
        IPipelineSchedulerFactory pipelineSchedulerFactory,
        IUserPreferenceService userPreferenceService
    )
    {
        _pipelineService = pipelineService;
        _pipelineLogService = pipelineLogService;
        _pipelineHandler = pipelineHandler;
        _pipelineSchedulerFactory = pipelineSchedulerFactory;
        _userPreferenceService = userPreferenceService;
    }

    public async Task<List<PipelineLogTableEntry>> GetPipelineLogTableEntries(ConnectionCredentials connectionCredentials, DateTime dateFrom)
    {
        // Scheduled and queued sources carry only pipeline IDs, so names for those rows come from
        // this lookup of all pipelines. Past runs take the name stored on their own log record.
        var allPipelineLogs = (await _pipelineLogService.GetAllPipelineLogs(connectionCredentials, new GetPipelineLogModel { DateFrom = dateFrom })).ToList();
        var allPipelines = (await _pipelineService.GetAllPipelines(connectionCredentials)).ToLookup(p => p.PipelineID);
        // Step records are sorted by start time before grouping, so each execution's steps keep
        // that ascending order inside the lookup.
        var allStepLogs = allPipelineLogs.Where(l => !string.IsNullOrEmpty(l.StepID)).OrderBy(l => l.StartTime).ToLookup(l => l.ExecutionID);

        var logEntries = allPipelineLogs
            .Where(l => string.IsNullOrEmpty(l.StepID))
            .OrderByDescending(l => l.StartTime)
            .Select(log => CreatePipelineLogTableEntry(log, allStepLogs))
            .OrderByDescending(l => l.StartTime)
            .ToList();

        var executionServerName = await _userPreferenceService.GetSchedulerOwnerServer(connectionCredentials);
        var scheduledTasks = (await _pipelineSchedulerFactory.GetPipelineScheduler().GetAllClusterPipelineExecutionSchedules(connectionCredentials))
            .Select((s, i) =>
            {
                var pipelineID = s.PipelineID;
                // The name is null when no pipeline is found for the schedule's ID, which gives a
                // column value such as " (P7)".
                var pipelineName = allPipelines.Get(pipelineID).FirstOrDefault()?.PipelineName;

                // Scheduled and queued rows have no execution yet, so they all share the execution
                // ID "-1" and have an empty step list. NextRun is copied into StartTime so these
                // rows can be sorted with the others.
                return new PipelineLogTableEntry
                {
                    ExecutionID = "-1",
                    PipelineID = pipelineID,
                    Name = CreatePipelineNameTableColumnValue(pipelineID, pipelineName),
                    StartTime = s.NextRun, // for sorting
                    StartedBy = $"Scheduler '{s.ScheduleID}'",
                    LogType = PipelineLogTableEntryType.Scheduled,
                    ExecutionServerName = executionServerName,
                    StepLogs = new()
                };
            })
            .OrderByDescending(l => l.StartTime)
            .ToList();

        // Queued rows set no StartTime, so it keeps the default DateTime value.
        var queuedTasks = _pipelineHandler.GetExecutionQueue(connectionCredentials)
            .Select(q => new PipelineLogTableEntry
            {
                ExecutionID = "-1",
                PipelineID = q.PipelineID,
                Name = CreatePipelineNameTableColumnValue(q.PipelineID, allPipelines.Get(q.PipelineID).FirstOrDefault()?.PipelineName),
                StartedBy = "Queue",
                LogType = PipelineLogTableEntryType.Queued,
                ExecutionServerName = executionServerName,
                StepLogs = new()
            }).ToList();


        // Each InsertRange puts its block at the front of the list. Inserting queued rows before
        // scheduled ones therefore leaves the order: scheduled, queued, past executions.
        logEntries.InsertRange(0, queuedTasks);
        logEntries.InsertRange(0, scheduledTasks);

        return logEntries.ToList();
    }

    /// <summary>
    /// Maps one execution-level log record to a row. An execution with no step records gets an
    /// empty step list, because the lookup indexer returns an empty sequence for a missing key.
    /// </summary>
    private PipelineLogTableEntry CreatePipelineLogTableEntry(PipelineLog log, ILookup<string, PipelineLog> pipelineStepLogs)
    {

        var pipelineLog = new PipelineLogTableEntry
        {
            ExecutionID = log.ExecutionID,
            PipelineID = log.PipelineID,
            Name = CreatePipelineNameTableColumnValue(log.PipelineID, log.PipelineName),
            StartTime = log.StartTime,
            EndTime = log.EndTime,
            StatusCODE = log.StatusCODE,
            StartedBy = log.StartedBy,
            ExecutionServerName = log.ExecutionServerName,
            StepLogs = pipelineStepLogs[log.ExecutionID]
                .Select(stepLog => new PipelineLogTableEntryBase
                {
                    ExecutionID = stepLog.ExecutionID,
                    PipelineID = stepLog.PipelineID,
                    StepID = stepLog.StepID,
                    Name = stepLog.StepName,
                    StartTime = stepLog.StartTime,
                    EndTime = stepLog.EndTime,
                    StatusCODE = stepLog.StatusCODE
                })
                .ToList()
        };

        return pipelineLog;
    }

    /// <summary>
    /// Formats the name column as the name followed by the ID in parentheses, for example "Load
    /// Sales (P12)". A null name gives " (P12)".
    /// </summary>
    private string CreatePipelineNameTableColumnValue(string pipelineID, string pipelineName)
    {
        return $"{pipelineName} ({pipelineID})";
    }
}
