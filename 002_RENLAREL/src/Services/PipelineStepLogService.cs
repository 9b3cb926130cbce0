/*
 * Reads and writes pipeline step log entries through two stored procedures, reached via an
 * injected cluster connector. The public read methods check their identifiers, put them into a
 * GetPipelineStepLogModel and share one private query that returns rows sorted by start time. The
 * write methods each build a partly filled PipelineStepLog and share one private method that sends
 * all of its fields as parameters of the post procedure. Apart from the connector, no state is
 * kept between calls, and each call carries the credentials it connects with.
 */
using Microsoft.Data.SqlClient;
using System.Data;
using System.Globalization;

using RENLAREL.Models;
using RENLAREL.Models.Integration.Pipelines;

namespace RENLAREL.Services
{
    public class PipelineStepLogService : IPipelineStepLogService
    {
        /// <summary>
        /// Every database read and write in this service goes through this connector, passing the
        /// caller's credentials along unchanged.
        /// </summary>
        private readonly IClusterConnector _clusterConnector;

        public PipelineStepLogService(IClusterConnector clusterConnector)
        {
            _clusterConnector = clusterConnector;
        }

        /// <summary>
        /// No model is passed, so the shared query sends an empty string for each of the pipeline,
        /// step and execution filters.
        /// </summary>
        public async Task<List<PipelineStepLog>> GetAllPipelineStepLogs(ConnectionCredentials connectionCredentials) => await GetPipelineStepLogs(connectionCredentials);

        public async Task<List<PipelineStepLog>> GetPipelineStepLogs(ConnectionCredentials connectionCredentials, string pipelineID)
        {
            // A null or empty identifier returns null rather than an empty list, so callers must
            // check for null as well as for no rows.
            if (string.IsNullOrEmpty(pipelineID))
            {
                return null;
            }

            var model = new GetPipelineStepLogModel
            {
                PipelineID = pipelineID
            };

            return await GetPipelineStepLogs(connectionCredentials, model);
        }

        public async Task<List<PipelineStepLog>> GetPipelineStepLogs(ConnectionCredentials connectionCredentials, string pipelineID, string stepID)
        {
            // Both identifiers are required, and a missing one gives null without querying.
            if (string.IsNullOrEmpty(pipelineID) || string.IsNullOrEmpty(stepID))
            {
                return null;
            }

            var model = new GetPipelineStepLogModel
            {
                PipelineID = pipelineID,
                StepID = stepID
            };

            return await GetPipelineStepLogs(connectionCredentials, model);
        }

        public async Task<PipelineStepLog> GetPipelineStepLog(ConnectionCredentials connectionCredentials, string executionID, string pipelineID, string stepID)
        {
            // All three identifiers must be present, and otherwise null is returned without a
            // database call.
            if (string.IsNullOrEmpty(executionID) || string.IsNullOrEmpty(pipelineID) || string.IsNullOrEmpty(stepID))
            {
                return null;
            }

            var model = new GetPipelineStepLogModel
            {
                ExecutionID = executionID,
                PipelineID = pipelineID,
                StepID = stepID
            };

            // The shared query has already sorted the rows by ascending start time, so
            // FirstOrDefault picks the earliest entry, or null when no row matches.
            var results = await GetPipelineStepLogs(connectionCredentials, model);

            return results.FirstOrDefault();
        }

        public async Task<List<PipelineStepLog>> GetExecutionPipelineStepLog(ConnectionCredentials connectionCredentials, string executionID)
        {
            if (string.IsNullOrEmpty(executionID))
            {
                return null;
            }

            var model = new GetPipelineStepLogModel
            {
                ExecutionID = executionID
            };

            return await GetPipelineStepLogs(connectionCredentials, model);
        }

        public async Task<ExecuteSqlCommandResult> UpdatePipelineStepLog(ConnectionCredentials connectionCredentials, string executionID, string pipelineID, string stepID, PipelineStepLog log)
        {
            // These assignments overwrite the identifiers on the caller's own object, so the
            // instance passed in is changed by this call.
            log.ExecutionID = executionID;
            log.PipelineID = pipelineID;
            log.StepID = stepID;

            return await PostPipelineStepLog(connectionCredentials, log);
        }

        public async Task<ExecuteSqlCommandResult> UpdatePipelineStepLogStatus(ConnectionCredentials connectionCredentials, string executionID, string pipelineID, string stepID, string statusCode)
        {
            // Only the status is set, so the other log fields go to the procedure as null and the
            // replace flag as 0.
            var log = new PipelineStepLog
            {
                ExecutionID = executionID,
                PipelineID = pipelineID,
                StepID = stepID,
                StatusCODE = statusCode
            };

            return await PostPipelineStepLog(connectionCredentials, log);
        }

        public async Task<ExecuteSqlCommandResult> UpdatePipelineStepLogMessage(ConnectionCredentials connectionCredentials, string executionID, string pipelineID, string stepID, string message, bool replaceMessage = false)
        {
            // With replaceMessage at its default of false, the flag is sent as 0.
            var log = new PipelineStepLog
            {
                ExecutionID = executionID,
                PipelineID = pipelineID,
                StepID = stepID,
                LogMessage = message,
                ReplaceMessageBOOL = replaceMessage
            };

            return await PostPipelineStepLog(connectionCredentials, log);
        }

        public async Task<ExecuteSqlCommandResult> UpdatePipelineStepLogStatusAndMessage(ConnectionCredentials connectionCredentials, string executionID, string pipelineID, string stepID, string statusCode, string message, bool replaceMessage = false)
        {
            // Status and message travel in one procedure call rather than two separate updates.
            var log = new PipelineStepLog
            {
                ExecutionID = executionID,
                PipelineID = pipelineID,
                StepID = stepID,
                StatusCODE = statusCode,
                LogMessage = message,
                ReplaceMessageBOOL = replaceMessage
            };

            return await PostPipelineStepLog(connectionCredentials, log);
        }

        public async Task<ExecuteSqlCommandResult> UpdatePipelineStepLogHandleID(ConnectionCredentials connectionCredentials, string executionID, string pipelineID, string stepID, string handleID)
        {
            // Only the handle identifier is filled in besides the three keys.
            var log = new PipelineStepLog
            {
                ExecutionID = executionID,
                PipelineID = pipelineID,
                StepID = stepID,
                HandleID = handleID
            };

            return await PostPipelineStepLog(connectionCredentials, log);
        }

        public async Task<ExecuteSqlCommandResult> CreatePipelineStepLogStartEntry(ConnectionCredentials connectionCredentials, string executionID, string pipelineID, string stepID, string message)
        {
            // A start entry is marked Running with the current UTC time as its start, while its
            // end time stays null until an end entry is posted.
            var log = new PipelineStepLog
            {
                ExecutionID = executionID,
                PipelineID = pipelineID,
                StepID = stepID,
                StatusCODE = "Running",
                StartTime = DateTime.UtcNow,
                LogMessage = message
            };

            return await PostPipelineStepLog(connectionCredentials, log);
        }

        public async Task<ExecuteSqlCommandResult> CreatePipelineStepLogEndEntry(ConnectionCredentials connectionCredentials, string executionID, string pipelineID, string stepID, string statusCode, string message)
        {
            // An end entry carries only the end time, so its start time is sent as null.
            var log = new PipelineStepLog
            {
                ExecutionID = executionID,
                PipelineID = pipelineID,
                StepID = stepID,
                StatusCODE = statusCode,
                EndTime = DateTime.UtcNow,
                LogMessage = message,
            };

            return await PostPipelineStepLog(connectionCredentials, log);
        }

        public async Task<ExecuteSqlCommandResult> CreatePipelineStepLogSkipEntry(ConnectionCredentials connectionCredentials, string executionID, string pipelineID, string stepID, string message)
        {
            // The clock is read once so that start and end get the identical value and the skipped
            // step has a duration of exactly zero, which two separate UtcNow calls would not
            // guarantee.
            var now = DateTime.UtcNow;

            var log = new PipelineStepLog
            {
                ExecutionID = executionID,
                PipelineID = pipelineID,
                StepID = stepID,
                StatusCODE = "Skipped",
                StartTime = now,
                EndTime = now,
                LogMessage = message,
            };

            return await PostPipelineStepLog(connectionCredentials, log);
        }

        private async Task<ExecuteSqlCommandResult> PostPipelineStepLog(ConnectionCredentials connectionCredentials, PipelineStepLog log)
        {
            // The anonymous object's property names become the procedure's parameter names. Times
            // are formatted with the invariant culture to millisecond precision, with T and Z
            // copied as literal characters and no time zone conversion, so they match the UTC
            // values set above. A null time stays null, and the bool flag becomes 1 or 0.
            return await _clusterConnector.ExecuteAsync(connectionCredentials,
                "system.spPOST_PipelineStepLog",
                new
                {
                    executionID = log.ExecutionID,
                    pipelineId = log.PipelineID,
                    stepID = log.StepID,
                    statusCode = log.StatusCODE,
                    startTime = log.StartTime?.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture),
                    endTime = log.EndTime?.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture),
                    logMessage = log.LogMessage,
                    replaceMessageBOOL = log.ReplaceMessageBOOL ? 1 : 0,
                    handleID = log.HandleID
                });
        }

        private async Task<List<PipelineStepLog>> GetPipelineStepLogs(ConnectionCredentials connectionCredentials, GetPipelineStepLogModel model = null)
        {
            // A missing model or filter is sent as an empty string, never as null. Rows are sorted
            // by StartTime ascending; under the default comparer for nullable values, entries with
            // no start time come first.
            var result = await _clusterConnector.GetAsync<PipelineStepLog>(connectionCredentials,
                "system.spGET_PipelineStepLog",
                new
                {
                    pipelineId = model?.PipelineID ?? string.Empty,
                    stepID = model?.StepID ?? string.Empty,
                    executionID = model?.ExecutionID ?? string.Empty
                }).OrderBy(pl => pl.StartTime).ToListAsync();

            return result;
        }
    }
}
