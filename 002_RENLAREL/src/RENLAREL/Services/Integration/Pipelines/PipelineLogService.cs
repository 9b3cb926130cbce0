using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using RENLAREL.Exceptions;
using RENLAREL.Extensions;
using RENLAREL.Models;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Services.Hubs;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace RENLAREL.Services.Integration.Pipelines;

/// <summary>
/// Reads and writes pipeline log rows through stored procedures. Every write also notifies the
/// pipeline log hub. A row with an empty StepID is the main execution row, and any other row
/// belongs to a step.
/// </summary>
public class PipelineLogService : IPipelineLogService
{
    // Member Variables
    private readonly IWebHostEnvironment _hostingEnv;
    private readonly IAppInfoService _appInfoService;

    private readonly IClusterConnector _clusterConnector;
    private readonly IPipelineStepLogService _pipelineStepLogService;
    private readonly IPipelineLogHubService _pipelineLogHubService;

    /// <summary>
    /// Reported as the execution server whenever the environment is Development, even if a domain
    /// name is configured.
    /// </summary>
    private const string DevHostName = "Dev Local Instance";
    /// <summary>
    /// Used only outside Development, when the configured domain name is null or whitespace and
    /// GetAppHostName also returns null.
    /// </summary>
    private const string UnknownHostName = "<Unknown Server>";

    // Constructors

    public PipelineLogService(
        IWebHostEnvironment hostingEnv,
        IAppInfoService appInfoService,

        IClusterConnector clusterConnector,
        IPipelineStepLogService pipelineStepLogService,
        IPipelineLogHubService pipelineLogHubService
    )
    {
        _hostingEnv = hostingEnv;
        _appInfoService = appInfoService;

        _clusterConnector = clusterConnector;
        _pipelineStepLogService = pipelineStepLogService;
        _pipelineLogHubService = pipelineLogHubService;
    }

    // Member Functions

    /// <summary>
    /// Gets all the logs from the database (limited to 60 days).
    /// </summary>
    /// <param name="connectionCredentials"></param>
    /// <param name="queryModel"></param>
    /// <returns>A list of all the logs</returns>
    public async Task<IReadOnlyCollection<PipelineLog>> GetAllPipelineLogs(
        ConnectionCredentials connectionCredentials,
        GetPipelineLogModel? queryModel = null
    )
    {
        // Rows come back sorted by StartTime in ascending order, because GetPipelineLogs sorts
        // them.
        var logs = await GetPipelineLogs(connectionCredentials, queryModel)
            .ToData();

        return logs;
    }

    /// <summary>
    /// Gets all the logs of running pipelines from the database (limited to 60 days).
    /// </summary>
    /// <param name="connectionCredentials"></param>
    /// <returns>A list of all the logs of running pipelines</returns>
    public async Task<IReadOnlyCollection<PipelineLog>> GetAllRunningPipelineLogs(
        ConnectionCredentials connectionCredentials
    )
    {
        // Fetches every log row with no date filter and then filters by status in memory. Both
        // main and step rows can end up in the result.
        var allLogs = await GetAllPipelineLogs(connectionCredentials);

        return allLogs
            .Where(pipelineLog => IsPipelineRunning(pipelineLog.StatusCODE))
            .ToList();
    }

    /// <summary>
    /// Gets the main execution log for a specified pipeline execution.
    /// </summary>
    /// <param name="connectionCredentials"></param>
    /// <param name="executionID">The ID of the main pipeline execution</param>
    /// <returns>A log of statistics for the executed pipeline</returns>
    public async Task<PipelineLog?> GetMainPipelineExecutionLog(
        ConnectionCredentials connectionCredentials,
        string executionID
    )
    {
        // return null if no arguments are provided
        if (string.IsNullOrEmpty(executionID))
        {
            return null;
        }

        // The main execution row is the one with an empty StepID. Because rows are sorted by
        // StartTime, the earliest match wins if there are several.
        var log = await GetPipelineLogs(connectionCredentials)
            .FirstOrDefault(
                l => l.ExecutionID == executionID &&
                string.IsNullOrEmpty(l.StepID)
            );

        return log;
    }

    /// <summary>
    /// Gets the logs of all steps of an execution of a pipeline in the database (limited to 60 days).
    /// </summary>
    /// <param name="connectionCredentials"></param>
    /// <param name="executionID">The ID of the main pipeline execution</param>
    /// <param name="pipelineID">The ID of the piepline to which the execution belongs</param>
    /// <returns>A list of all the logs of the steps that the pipeline has executed</returns>
    public async Task<IReadOnlyCollection<PipelineLog>?> GetAllPipelineExecutionStepLogs(
        ConnectionCredentials connectionCredentials,
        string executionID,
        string pipelineID
    )
    {
        // return null if no arguments are provided
        if (string.IsNullOrEmpty(executionID) || string.IsNullOrEmpty(pipelineID))
        {
            return null;
        }

        // Leaves out the main execution row by requiring a StepID, so only step rows are returned.
        var logs = await GetPipelineLogs(connectionCredentials)
            .Where(
                l => l.ExecutionID == executionID &&
                l.PipelineID == pipelineID &&
                !string.IsNullOrEmpty(l.StepID)
            )
            .ToData();

        return logs;
    }

    /// <summary>
    /// Gets a specified log of a step in a pipeline's execution.
    /// </summary>
    /// <param name="connectionCredentials"></param>
    /// <param name="executionID">The ID of the main pipeline execution</param>
    /// <param name="pipelineID">The ID of the piepline to which the execution belongs</param>
    /// <param name="stepID">The ID of the step to retrieve the log for</param>
    /// <returns>The log of the step with the given ID in the pipeline execution</returns>
    public async Task<PipelineLog?> GetPipelineExecutionStepLog(
        ConnectionCredentials connectionCredentials,
        string executionID,
        string pipelineID,
        string stepID
    )
    {
        // return null if no arguments are provided
        if (string.IsNullOrEmpty(executionID) || string.IsNullOrEmpty(pipelineID) || string.IsNullOrEmpty(stepID))
        {
            return null;
        }

        var log = await GetPipelineLogs(connectionCredentials)
            .FirstOrDefault(
                l => l.ExecutionID == executionID &&
                l.PipelineID == pipelineID &&
                l.StepID == stepID
            );

        return log;
    }

    /// <summary>
    /// Gets the log messages from the logs of a pipleine's steps' execution.
    /// </summary>
    /// <param name="connectionCredentials"></param>
    /// <param name="executionID">The execution whose messages are to be fetched</param>
    /// <param name="pipelineID">The ID of the pipeline to which the execution belongs</param>
    /// <returns>Combined log messages of the logs of the steps in the given pipeline execution</returns>
    public async Task<string> GetPipelineExecutionLogMessage(
        ConnectionCredentials connectionCredentials,
        string executionID,
        string pipelineID
    )
    {
        // The messages come from the separate step log service, not from the PipelineLog rows read
        // in this class.
        var log = await _pipelineStepLogService.GetPipelineExecutionStepLogs(
                connectionCredentials,
                new GetPipelineStepLogsModel
                {
                    ExecutionID = executionID,
                    PipelineID = pipelineID
                }
            )
            .ToData();

        // If no step logs are found, the result is an empty string rather than null.
        return CombineStepLogMessages(log);
    }

    /// <summary>
    /// Creates a 'started' log entry for the given execution id in the database.
    /// All fields are set except for the 'endDateTime'.
    /// </summary>
    /// <param name="connectionCredentials"></param>
    /// <param name="pipelineName">The name of the main pipeline that is being executed</param>
    /// <param name="pipelineId">The ID of the main pipeline execution (must be in GUID format if provided)</param>
    /// <param name="startedBy">The email of the user who started the execution</param>
    /// <returns>Object with execution result details</returns>
    public async Task<ExecuteSqlCommandResult> CreatePipelineLogStartEntry(
        ConnectionCredentials connectionCredentials,
        string pipelineName,
        string pipelineId,
        string startedBy
    )
    {
        // ExecutionID is left null, so PostPipelineLog sends "*" in its place. Only start entries
        // record StartedBy and ExecutionServerName.
        var pipelineLog = new PipelineLog
        {
            PipelineID = pipelineId,
            PipelineName = pipelineName,
            StatusCODE = "Running",
            ExecutionServerName = GetPipelineExecutionServerName(),
            StartedBy = startedBy,
            StartTime = DateTime.UtcNow
        };

        var result = await PostPipelineLog(connectionCredentials, pipelineLog);

        return result;
    }

    /// <summary>
    /// Updates the given entry with the end time and given status code.
    /// </summary>
    /// <param name="connectionCredentials"></param>
    /// <param name="executionId">The execution execution, whose log is to be updated</param>
    /// <param name="pipelineName">The name of the pipeline being executed (only used for real time log)</param>
    /// <param name="pipelineId">The ID of the pipeline that is being executed</param>
    /// <param name="statusCode">The execution status code (.i.e. the status of the pipeline)</param>
    /// <returns></returns>
    public async Task<ExecuteSqlCommandResult> CreatePipelineLogEndEntry(
        ConnectionCredentials connectionCredentials,
        string executionId,
        string pipelineName,
        string pipelineId,
        string statusCode
    )
    {
        // StartTime, StartedBy and ExecutionServerName stay null here, so they are sent to the
        // procedure as null.
        var pipelineLog = new PipelineLog
        {
            ExecutionID = executionId,
            PipelineID = pipelineId,
            PipelineName = pipelineName,
            StatusCODE = statusCode,
            EndTime = DateTime.UtcNow
        };

        var result = await PostPipelineLog(connectionCredentials, pipelineLog);

        return result;
    }

    /// <summary>
    /// Creates a 'started' log entry for the given step in the given execution id.
    /// Only the 'endDateTime' is not set.
    /// </summary>
    /// <param name="connectionCredentials"></param>
    /// <param name="executionID">The execution, to whom the step belongs</param>
    /// <param name="pipelineID">The pipeline to whom the step belongs (only used for real time log)</param>
    /// <param name="stepID">The step, whose log entry is to be created</param>
    /// <returns>Object with execution result details</returns>
    public async Task<ExecuteSqlCommandResult> CreatePipelineStepLogStartEntry(
        ConnectionCredentials connectionCredentials,
        string executionID,
        string pipelineID,
        string stepID
    )
    {
        // Unlike the pipeline start entry, no server name or StartedBy is sent for steps.
        var pipelineLog = new PipelineLog
        {
            ExecutionID = executionID,
            PipelineID = pipelineID,
            StepID = stepID,
            StartTime = DateTime.UtcNow,
            StatusCODE = "Running"
        };

        var result = await PostPipelineLog(connectionCredentials, pipelineLog);

        return result;
    }

    /// <summary>
    /// Updates the given step entry with the end time and given status code.
    /// </summary>
    /// <param name="connectionCredentials"></param>
    /// <param name="executionID">The execution, to whom the step belongs</param>
    /// <param name="pipelineID">The pipeline to whom the step belongs (only used for real time log)</param>
    /// <param name="stepID">The step, whose log entry is to be updated</param>
    /// <param name="statusCode">The execution status code (.i.e. the status of the pipeline)</param>
    public async Task<ExecuteSqlCommandResult> CreatePipelineStepLogEndEntry(
        ConnectionCredentials connectionCredentials,
        string executionID,
        string pipelineID,
        string stepID,
        string statusCode
    )
    {
        var pipelineLog = new PipelineLog
        {
            ExecutionID = executionID,
            PipelineID = pipelineID,
            StepID = stepID,
            EndTime = DateTime.UtcNow,
            StatusCODE = statusCode
        };

        var result = await PostPipelineLog(connectionCredentials, pipelineLog);

        return result;
    }

    /// <summary>
    /// Logs a skipped step with a start and end date at the moment.
    /// </summary>
    /// <param name="connectionCredentials"></param>
    /// <param name="executionID">The execution, to whom the skipped step belongs</param>
    /// <param name="pipelineID">The pipeline to whose the step belongs</param>
    /// <param name="stepID">The skipped step</param>
    /// <returns></returns>
    public async Task<ExecuteSqlCommandResult> CreatePipelineStepLogSkipEntry(
        ConnectionCredentials connectionCredentials,
        string executionID,
        string pipelineID,
        string stepID
    )
    {
        // A single timestamp is used for both ends, so a skipped step always has a zero duration.
        var currentTime = DateTime.UtcNow;

        var pipelineLog = new PipelineLog
        {
            ExecutionID = executionID,
            PipelineID = pipelineID,
            StepID = stepID,
            StatusCODE = "Skipped",
            StartTime = currentTime,
            EndTime = currentTime
        };

        var result = await PostPipelineLog(connectionCredentials, pipelineLog);

        return result;
    }

    /// <summary>
    /// Checks the databse if the 'stop request' flag is enabled for the current pipeline execution.
    /// </summary>
    /// <param name="connectionCredentials"></param>
    /// <param name="executionID">The ID of the main pipeline execution</param>
    /// <returns>True if the pipeline execution is stopped</returns>
    public async Task<bool> CheckIfStopRequested(
        ConnectionCredentials connectionCredentials,
        string executionID
    )
    {
        var currentLog = await GetMainPipelineExecutionLog(
            connectionCredentials,
            executionID
        );

        // A missing row throws instead of returning false. An empty executionID also throws,
        // because the lookup returns null for it.
        if (currentLog == null)
        {
            throw new RenlarelException("pipeline execution not found.");
        }

        // Only these three status values count as a stop request. Any other value, including
        // "Running", returns false.
        return currentLog.StatusCODE is
            "Stopped" or
            "ExecutionTimedOut" or
            "ExecutionTimeExceeded";
    }

    /// <summary>
    /// Checks from the database using the log whether the pipeline is running, using the given
    /// store procedure and connection credentials.
    /// </summary>
    /// <param name="connectionCredentials"></param>
    /// <param name="pipelineId">The ID of the pipeline to check if it is running</param>
    /// <returns>True if the pipeline is currently running</returns>
    public async Task<bool> IsPipelineRunning(
        ConnectionCredentials connectionCredentials,
        string pipelineId
    )
    {
        // Any row whose status is "Running" and whose PipelineID matches counts. That includes
        // step rows as well as the main execution row.
        var pipelineLogs = await GetAllRunningPipelineLogs(connectionCredentials);

        return pipelineLogs.Any(log => log.PipelineID == pipelineId);
    }

    /// <summary>
    /// Checks whether a pipeline is executing with a given status code.
    /// </summary>
    /// <param name="statusCODE">Status code to check whether it means execution is running</param>
    /// <returns>True if the pipeline is running</returns>
    public static bool IsPipelineRunning(string statusCODE)
    {
        // This is an exact, case-sensitive comparison, and null returns false.
        return statusCODE == "Running";
    }

    /// <summary>
    /// Gets the 'execution sever' value to use in pipeline execution logs.
    /// </summary>
    /// <returns>A string value representing the execution server</returns>
    public string GetPipelineExecutionServerName()
    {
        // Appsettings domain name
        var appSettingsDomainName = _appInfoService.GetAppSettingsDomainName();

        // Host (Server) name
        var hostName = !_hostingEnv.IsDevelopment()
            ? string.IsNullOrWhiteSpace(appSettingsDomainName) ? (_appInfoService.GetAppHostName() ?? UnknownHostName) : appSettingsDomainName
            : DevHostName;

        return hostName;
    }

    // Private Member Functions

    /// <summary>
    /// Posts the given log object via the SQL store procedure to the database and notifies pipeline log hub.
    /// </summary>
    /// <param name="connectionCredentials"></param>
    /// <param name="log">The pipeline log object containing the execution details</param>
    /// <returns>Object with result details</returns>
    private async Task<ExecuteSqlCommandResult> PostPipelineLog(
        ConnectionCredentials connectionCredentials,
        PipelineLog log
    )
    {
        // A missing ExecutionID is sent as "*", and a missing StepID is sent as an empty string.
        // That empty string is what the empty-StepID checks use to recognise main rows. Times are
        // formatted with the invariant culture and a literal trailing Z, and null times are sent
        // as null.
        var result = await _clusterConnector.ExecuteAsync(
            connectionCredentials,
            operation: "system.spPOST_PipelineLog",
            parameters: new
            {
                executionID = log.ExecutionID ?? "*",
                executionServerName = log.ExecutionServerName,
                pipelineID = log.PipelineID,
                stepID = log.StepID ?? string.Empty,
                statusCODE = log.StatusCODE,
                startedBy = log.StartedBy,
                startTime = log.StartTime?.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture),
                endTime = log.EndTime?.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture)
            },
            new SqlCommandOutputParams[1]
        );

        // The hub is notified only after ExecuteAsync returns, whatever result it reports. It
        // receives the local object, so start entries reach it without an ExecutionID.
        _pipelineLogHubService.PipelineLogPosted(connectionCredentials, log);

        return result;
    }

    /// <summary>
    /// Gets all the logs from the database (limited to 60 days).
    /// </summary>
    /// <param name="connectionCredentials"></param>
    /// <param name="queryModel"></param>
    /// <returns>A list of all the logs</returns>
    private async Task<GetStoredProcedureResult<IReadOnlyCollection<PipelineLog>>> GetPipelineLogs(
        ConnectionCredentials connectionCredentials,
        GetPipelineLogModel? queryModel = null
    )
    {
        // With no query model, dateFrom is null and the procedure applies its own range. DateFrom
        // is formatted as it stands, with no time-zone conversion here.
        var dateFromString = queryModel?.DateFrom.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);

        // The result is sorted by StartTime in ascending order, which decides which row
        // FirstOrDefault picks for callers.
        var result = await _clusterConnector.GetCollection<PipelineLog>(
                connectionCredentials,
                operation: "system.spGET_PipelineLog",
                parameters: new
                {
                    dateFrom = dateFromString
                }
            )
            .OrderBy(pl => pl.StartTime);

        return result;
    }

    /// <summary>
    /// Combines the log message from an array of step logs into a formatted string.
    /// </summary>
    /// <param name="log">The step log to take log message from</param>
    /// <returns>Combined string of log messages for all steps</returns>
    private static string CombineStepLogMessages(IReadOnlyCollection<PipelineStepLog> log)
    {
        // A null LogMessage becomes an empty string when it is interpolated into the combined
        // text.
        var logMessages = log.Select(l => l.LogMessage);

        return CombineStepLogMessages(logMessages);
    }

    /// <summary>
    /// Combines an array of strings into a formatted string.
    /// </summary>
    /// <param name="logMessages">Strings to combine into a formatted string</param>
    /// <returns>Combined string of log messages for all steps</returns>
    private static string CombineStepLogMessages(IEnumerable<string> logMessages)
    {
        // DefaultIfEmpty keeps the unseeded Aggregate from throwing when there are no messages. A
        // single message is returned unchanged. For example, "a" and "b" become "a \n" + the
        // separator line + "\n\n b".
        return logMessages.DefaultIfEmpty(string.Empty).Aggregate(
            (aggLogMessages, nextLogMessage) =>
                $"{aggLogMessages} \n======================================\n\n {nextLogMessage}");
    }
}
