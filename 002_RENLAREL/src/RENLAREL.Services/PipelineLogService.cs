/*
 * Reads and writes pipeline execution log records through stored procedures on a cluster connector
 * and merges them with step logs for display. Every read goes through GetPipelineLogs, which
 * fetches rows, optionally filtered by execution or pipeline ID, and sorts them by start time
 * ascending. Writes go through PostPipelineLog: a start entry with no execution ID, an end entry
 * with the final status, and a status rewrite when a stop is requested. Whether a pipeline counts
 * as running depends only on its status string, and the stop flow depends on it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using RENLAREL.Models;
using RENLAREL.Models.Integration.Pipeline;
using RENLAREL.Models.Integration.Pipelines;

namespace RENLAREL.Services
{
    public class PipelineLogService:IPipelineLogService
    {
        private const string DevHostName = "Dev Local Instance";
        private const string UnknownHostName = "<Unknown Server>";

        private readonly IWebHostEnvironment _hostingEnv;
        private readonly IAppInfoService _appInfoService;
        private readonly IClusterConnector _clusterConnector;
        private readonly IPipelineStepLogService _pipelineStepLogService;

        public PipelineLogService(
            IWebHostEnvironment hostingEnv,
            IAppInfoService appInfoService,
            IClusterConnector clusterConnector,
            IPipelineStepLogService pipelineStepLogService)
        {
            _hostingEnv = hostingEnv;
            _appInfoService = appInfoService;
            _clusterConnector = clusterConnector;
            _pipelineStepLogService = pipelineStepLogService;
        }

        public async Task<List<PipelineLog>> GetAllPipelineLogs(ConnectionCredentials connectionCredentials)
        {
            var logs = await GetPipelineLogs(connectionCredentials);
            return logs;
        }

        /// <summary>
        /// The filtering happens in memory after every log has been loaded.
        /// </summary>
        public async Task<List<PipelineLog>> GetAllRunningPipelineLogs(ConnectionCredentials connectionCredentials)
        {
            var logs = await GetAllPipelineLogs(connectionCredentials);
            return logs.Where(pipelineLog => IsPipelineRunning(pipelineLog.StatusCODE)).ToList();
        }

        /// <summary>
        /// An empty or null ID returns null rather than an empty list, so callers must check for
        /// null.
        /// </summary>
        public async Task<List<PipelineLog>> GetLogsOfPipeline(ConnectionCredentials connectionCredentials, string pipelineID)
        {
            if (string.IsNullOrEmpty(pipelineID))
            {
                return null;
            }

            var logs = await GetPipelineLogs(connectionCredentials, pipelineID: pipelineID);
            return logs;
        }

        /// <summary>
        /// Because GetPipelineLogs sorts ascending, a query that matches several rows yields the
        /// earliest-started one. An empty ID gives null, which the stop methods turn into an
        /// exception.
        /// </summary>
        public async Task<PipelineLog> GetExecutionPipelineLog(ConnectionCredentials connectionCredentials, string executionID)
        {
            if (string.IsNullOrEmpty(executionID))
            {
                return null;
            }

            var logs = await GetPipelineLogs(connectionCredentials, executionID: executionID);
            return logs.FirstOrDefault();
        }

        public async Task<string> GetExecutionPipelineLogMessage(ConnectionCredentials connectionCredentials, string executionID)
        {
            var pipelineStepLogs = await _pipelineStepLogService.GetAllPipelineStepLogs(connectionCredentials);
            var stepLogs = pipelineStepLogs.ToLookup(l => l.ExecutionID);
            // A group exists in a lookup only when it has at least one element, so checking
            // Contains first guards the seedless Aggregate in the string overload against an empty
            // sequence.
            return stepLogs.Contains(executionID) ? CombineStepLogMessages(stepLogs[executionID]) : string.Empty;
        }

        /// <summary>
        /// Paging runs in memory after every pipeline log and step log has been loaded. The list is
        /// ordered newest first. For example, an offset of 20 and a limit of 10 returns the 21st to
        /// 30th most recent executions.
        /// </summary>
        public async Task<List<PipelineLogTableEntry>> GetPipelineLogTableEntries(ConnectionCredentials connectionCredentials,
            int limit,
            int offset)
        {
            var pipelineStepLogs = await _pipelineStepLogService.GetAllPipelineStepLogs(connectionCredentials);
            var pipelineStepLogLookups = pipelineStepLogs.ToLookup(l => l.ExecutionID);
            var pipelineLogs = await GetAllPipelineLogs(connectionCredentials);

            var pipelineLogTableEntries = pipelineLogs
                .OrderByDescending(l => l.StartTime)
                .Skip(offset)
                .Take(limit)
                .Select(log => CreatePipelineLogTableEntry(log, pipelineStepLogLookups))
                .ToList();
            return pipelineLogTableEntries;
        }

        public async Task<LogData<PipelineLog>> GetPipelineLogsData(ConnectionCredentials connectionCredentials, int rowCount = 1000)
        {
            LogData<PipelineLog> logData = new LogData<PipelineLog>();
            var pipelineLogs = await GetAllPipelineLogs(connectionCredentials);
            // The list arrives sorted ascending by start time, so this keeps the earliest rowCount
            // entries.
            logData.LogEntries = pipelineLogs.Take(rowCount).ToList();
            return logData;
        }

        public async Task<ExecuteSqlCommandResult> CreateProcessLogStartEntry(ConnectionCredentials connectionCredentials, string pipelineName,
            string pipelineId, string startedBy)
        {
            var appName = _appInfoService.GetAppSettingsDomainName();

            // In development the fixed local name is used. Otherwise a non-blank configured domain
            // name wins, then the machine host name, then the unknown placeholder.
            var hostName = _hostingEnv.IsDevelopment()
                ? DevHostName
                : string.IsNullOrWhiteSpace(appName)
                    ? _appInfoService.GetAppHostName() ?? UnknownHostName
                    : appName;

            // No ExecutionID is set here, so PostPipelineLog sends "*" in its place.
            PipelineLog log = new PipelineLog
            {
                PipelineID = pipelineId,
                PipelineName = pipelineName,
                StatusCODE = "Running",
                ExecutionServerName = hostName,
                StartedBy = startedBy,
                StartTime = DateTime.UtcNow
            };
            var result = await PostPipelineLog(connectionCredentials, log);
            return result;
        }

        public async Task<ExecuteSqlCommandResult> CreateProcessLogEndEntry(ConnectionCredentials connectionCredentials, string executionId,
            string pipelineName, string pipelineId, string statusCode)
        {
            // StartTime, StartedBy and ExecutionServerName are left null, so only the execution's
            // end time and final status are sent.
            PipelineLog log = new PipelineLog
            {
                ExecutionID = executionId,
                PipelineID = pipelineId,
                PipelineName = pipelineName,
                StatusCODE = statusCode,
                EndTime = DateTime.UtcNow
            };
            var result = await PostPipelineLog(connectionCredentials, log);
            return result;
        }

        public async Task SetStopRequested(ConnectionCredentials connectionCredentials, string executionID)
        {
            var log = await GetExecutionPipelineLog(connectionCredentials, executionID);
            if (log is null)
            {
                throw new ApplicationException($"pipeline execution not found.");
            }

            // Only executions still in the running status set are changed. A finished execution is
            // left as it is, so repeated or late stop requests do nothing. The full existing
            // record, including its times, is posted back with the new status.
            if (IsPipelineRunning(log.StatusCODE))
            {
                log.StatusCODE = "StopRequested";
                await PostPipelineLog(connectionCredentials, log);
            }
        }

        public async Task<bool> CheckIfStopRequested(ConnectionCredentials connectionCredentials, string executionID)
        {
            var log = await GetExecutionPipelineLog(connectionCredentials, executionID);
            if (log is null)
            {
                throw new ApplicationException($"pipeline execution not found.");
            }

            // Both the pending and the completed stop state count, so a caller polling this stops
            // in either case.
            return log.StatusCODE is "StopRequested" or "Stopped";
        }

        public async Task<bool> IsPipelineRunning(ConnectionCredentials connectionCredentials, string pipelineId)
        {
            var logs = await GetAllRunningPipelineLogs(connectionCredentials);
            return logs.Any(log => log.PipelineID == pipelineId);
        }

        /// <summary>
        /// StopRequested and Waiting also count as running, so a pipeline stays "running" until it
        /// reaches a status outside this set.
        /// </summary>
        public static bool IsPipelineRunning(string statusCODE)
        {
            return statusCODE is "Running" or "Unknown" or "StopRequested" or "Waiting";
        }

        private async Task<ExecuteSqlCommandResult> PostPipelineLog(ConnectionCredentials connectionCredentials, PipelineLog log)
        {
            // Times are written in invariant culture as millisecond-precision ISO 8601 with a
            // literal Z suffix. This matches the UTC values set by the create methods. Null times
            // are passed as null parameters.
            var result = await _clusterConnector.ExecuteAsync(connectionCredentials, "system.spPOST_PipelineLog",
                new
                {
                    executionID = log.ExecutionID ?? "*",
                    executionServerName = log.ExecutionServerName,
                    pipelineID = log.PipelineID,
                    statusCODE = log.StatusCODE,
                    startedBy = log.StartedBy,
                    startTime = log?.StartTime?.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture),
                    endTime = log?.EndTime?.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture)
                }, new SqlCommandOutputParams[1]);
            return result;
        }

        private async Task<List<PipelineLog>> GetPipelineLogs(ConnectionCredentials connectionCredentials, string executionID = null, string pipelineID = null)
        {
            // Null filters are sent as empty strings, never as null parameters.
            var logs = await _clusterConnector.GetAsync<PipelineLog>(connectionCredentials, "system.spGET_PipelineLog",                new
                {
                    executionID = executionID ?? string.Empty,
                    pipelineID = pipelineID ?? string.Empty
                })
                .OrderBy(pl => pl.StartTime)
                .ToListAsync();
            return logs;
        }


        /// <summary>
        /// Builds one display row. The name combines pipeline name and ID, for example "Import
        /// (42)".
        /// </summary>
        private PipelineLogTableEntry CreatePipelineLogTableEntry(PipelineLog log,
            ILookup<string, PipelineStepLog> pipelineStepLogs)
        {
            var logTableEntry = new PipelineLogTableEntry
            {
                ExecutionID = log.ExecutionID,
                Name = $"{log.PipelineName} ({log.PipelineID})",
                StartTime = log.StartTime,
                EndTime = log.EndTime,
                StatusCODE = log.StatusCODE,
                StartedBy = log.StartedBy,
                ExecutionServerName = log.ExecutionServerName,
                StepLogs = pipelineStepLogs[log.ExecutionID]
                    .Select(stepLog => new PipelineLogTableEntryBase
                    {
                        ExecutionID = stepLog.ExecutionID,
                        Name = stepLog.StepName,
                        StartTime = stepLog.StartTime,
                        EndTime = stepLog.EndTime,
                        StatusCODE = stepLog.StatusCODE,
                        LogMessage = stepLog.LogMessage
                    }).ToList()
            };

            // Aggregate without a seed throws on an empty sequence, so the combined message is
            // only built when steps exist. Otherwise LogMessage keeps its default.
            if (logTableEntry.StepLogs.Any())
            {
                logTableEntry.LogMessage = CombineStepLogMessages(logTableEntry.StepLogs);
            }

            return logTableEntry;
        }

        private string CombineStepLogMessages(IEnumerable<PipelineStepLog> log)
        {
            var logMessages = log.Select(l => l.LogMessage);
            return CombineStepLogMessages(logMessages);
        }

        private string CombineStepLogMessages(IEnumerable<PipelineLogTableEntryBase> log)
        {
            var logMessages = log.Select(l => l.LogMessage);
            return CombineStepLogMessages(logMessages);
        }

        /// <summary>
        /// Each later message is appended after a space, the separator and another space. For
        /// example, "a" and "b" give "a", a space, the separator, a space, then "b". A single
        /// message is returned unchanged.
        /// </summary>
        private string CombineStepLogMessages(IEnumerable<string> logMessages)
        {
            string logMessageSeparator = "\n======================================\n\n";
            return logMessages.Aggregate((aggLogMessages, nextLogMessage) => $"{aggLogMessages} {logMessageSeparator} {nextLogMessage}");
        }
    }
}
