/*
 * Reads, exports and writes pipeline step log entries through a cluster connector that runs stored
 * procedures, and pushes each newly written entry to the UI through a hub service. Every public
 * write overload turns the caller's message model and a status signal into a log level. The signal
 * is an explicit level, a numeric status code, a job status string or SQL info messages. All of
 * them funnel into one private method that stamps the UTC time, runs the stored procedure and
 * notifies the hub. Reading validates the pipeline and execution IDs and fetches entries ordered
 * by log time; the export path flattens those entries into rows for an xlsx file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using RENLAREL.Exceptions;
using RENLAREL.Extensions;
using RENLAREL.Models;
using RENLAREL.Models.Excel;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Services.Excel;
using RENLAREL.Services.Hubs;
using Telerik.Windows.Documents.Spreadsheet.FormatProviders.OpenXml.Xlsx;

namespace RENLAREL.Services.Integration.Pipelines
{
    public class PipelineStepLogService : IPipelineStepLogService
    {
        /// <summary>
        /// Runs both stored procedures: the read in GetPipelineStepLogs and the write in the
        /// private PostPipelineStepLog.
        /// </summary>
        private readonly IClusterConnector _clusterConnector;
        /// <summary>
        /// Told about each entry right after it is written, so connected clients see it without
        /// re-reading.
        /// </summary>
        private readonly IPipelineLogHubService _pipelineLogHubService;
        private readonly IExcelService _excelService;

        public PipelineStepLogService(IClusterConnector clusterConnector, IPipelineLogHubService pipelineLogHubService, IExcelService excelService)
        {
            _clusterConnector = clusterConnector;
            _pipelineLogHubService = pipelineLogHubService;
            _excelService = excelService;
        }


        public async Task<GetStoredProcedureResult<IReadOnlyCollection<PipelineStepLog>>> GetPipelineExecutionStepLogs(ConnectionCredentials connectionCredentials,
            GetPipelineStepLogsModel model)
        {
            (var pipelineId, _, var executionId) = model;

            // A null or empty pipeline or execution ID throws before any database call. The
            // message mentions the Excel export because the export path also comes through here.
            if (string.IsNullOrEmpty(pipelineId) || string.IsNullOrEmpty(executionId))
            {
                throw new RenlarelException(
                    "Invalid arguments values for step logs excel export (pipelineID / executionID)");
            }

            var result = await GetPipelineStepLogs(connectionCredentials, model);

            return result;
        }

        public async Task<FileContentResult> ExportPipelineExecutionStepLogsToExcel(ConnectionCredentials connectionCredentials, GetPipelineStepLogsModel model)
        {
            // Goes through the validated read, so an export with a missing ID fails the same way a
            // plain read does.
            var pipelineStepLogs = await GetPipelineExecutionStepLogs(connectionCredentials, model).ToData();
            var exportData = ConvertLogsForExport(pipelineStepLogs);

            // The DateTimeCellFormat is the display format for DateTime values such as LogTime.
            var excelFile =_excelService.CreateExcelFile(new CreateExcelFileModel
            {
                Data = exportData,
                FormatProvider = new XlsxFormatProvider(),
                DateTimeCellFormat = "d.m.yyyy, hh:mm:ss"
            });

            // ToArray copies the bytes back out, so the response content is the same bytes as
            // excelFile.
            using var stream = new MemoryStream(excelFile);

            return new FileContentResult(stream.ToArray(),
                "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
        }

        public async Task<ExecuteSqlCommandResult> PostPipelineStepLog(ConnectionCredentials connectionCredentials,
           PostPipelineStepLogMessageModel model, PipelineStepLogLevel? logLevel = PipelineStepLogLevel.INFO)
        {
            // The ?? below is still needed because the default value only applies when the
            // argument is omitted; a caller passing null explicitly also gets INFO.
            var stepLog = new PostPipelineStepLogModel
            {
                ExecutionID = model.ExecutionID,
                PipelineID = model.PipelineID,
                StepID = model.StepID,
                StepName = model.StepName,
                LogLevelCODE = logLevel ?? PipelineStepLogLevel.INFO,
                LogMessage = model.LogMessage
            };

            var result = await PostPipelineStepLog(connectionCredentials, stepLog);

            return result;
        }

        public async Task<ExecuteSqlCommandResult> PostPipelineStepLog(ConnectionCredentials connectionCredentials,
           PostPipelineStepLogMessageModel model, int dbStatusCode)
        {
            // Codes up to 299 log as INFO and anything higher as ERROR. For example, 200 gives
            // INFO and 404 or 500 give ERROR; zero and negative codes also give INFO.
            var logLevel = dbStatusCode <= 299
                ? PipelineStepLogLevel.INFO
                : PipelineStepLogLevel.ERROR;

            var stepLog = new PostPipelineStepLogModel
            {
                ExecutionID = model.ExecutionID,
                PipelineID = model.PipelineID,
                StepID = model.StepID,
                StepName = model.StepName,
                LogLevelCODE = logLevel,
                LogMessage = model.LogMessage
            };

            var result = await PostPipelineStepLog(connectionCredentials, stepLog);

            return result;
        }


        public async Task<ExecuteSqlCommandResult> PostPipelineStepLog(ConnectionCredentials connectionCredentials,
           PostPipelineStepLogMessageModel model, string jobStatusCode)
        {
            // Any status string not matched in GetLogLevelFromStatusCode, including null, logs as
            // INFO.
            var logLevel = GetLogLevelFromStatusCode(jobStatusCode);

            var stepLog = new PostPipelineStepLogModel
            {
                ExecutionID = model.ExecutionID,
                PipelineID = model.PipelineID,
                StepID = model.StepID,
                StepName = model.StepName,
                LogLevelCODE = logLevel,
                LogMessage = model.LogMessage
            };
            
            var result = await PostPipelineStepLog(connectionCredentials, stepLog);

            return result;
        }

        private async Task<ExecuteSqlCommandResult> PostPipelineStepLog(ConnectionCredentials connectionCredentials,
            PostPipelineStepLogModel log)
        {
            // The time is written in ISO-8601 UTC with milliseconds and a trailing Z, using
            // invariant culture so the text does not depend on the server locale. StepName is not
            // part of this payload.
            var logToPost = new { ExecutionID = log.ExecutionID,
                PipelineID = log.PipelineID,
                StepID = log.StepID,
                LogTime = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture),
                LogMessage = log.LogMessage,
                LogLevelCODE = log.LogLevelCODE.ToString() };

            // If this call throws, the hub is never notified; otherwise the notification follows
            // whatever the result holds.
            var result = await _clusterConnector.ExecuteAsync(connectionCredentials, 
                "system.spPOST_PipelineStepLog",
                logToPost);
            
            //Send SignalR Update to UI
            var pipelineStepLog = new PipelineStepLog
            {
                ExecutionID = logToPost.ExecutionID,
                PipelineID = logToPost.PipelineID,
                StepID = logToPost.StepID,
                StepName = log.StepName,
                LogTime = DateTime.Parse(logToPost.LogTime),
                LogMessage = logToPost.LogMessage,
                LogLevelCODE = logToPost.LogLevelCODE.ToString()
            };

            // This copy, unlike the stored procedure payload, carries StepName. Its LogTime is
            // parsed back from the same string that was sent to the database.
            _pipelineLogHubService.PipelineStepLogPosted(connectionCredentials, pipelineStepLog);
            
            return result;
        }

        public async Task PostPipelineStepLog(ConnectionCredentials connectionCredentials, PostPipelineStepLogMessageModel model, SqlInfoMessageEventArgs e)
        {
            // Each message in the event becomes its own log entry, posted one after another in the
            // order the event lists them.
            foreach (SqlError error in e.Errors)
            {
                var logLevel = GetLogLevelFromSqlError(error);

                if (logLevel == null)
                {
                    continue;
                }

                // Class 0 messages, mapped to PRINT, are stored at INFO level with a deprecation
                // note instead of at PRINT level.
                if (logLevel == PipelineStepLogLevel.PRINT)
                {
                    await HandlePrintStatementForPipelineStepLog(connectionCredentials, model, error);
                    continue;
                }

                // A fresh model is built per message from the caller's model and that message's
                // text, so entries do not share message text.
                var postModel = new PostPipelineStepLogMessageModel(model, error.Message);
                await PostPipelineStepLog(connectionCredentials, postModel, logLevel);
            }
        }

        public static PipelineStepLogLevel GetLogLevelFromStatusCode(string jobStatusCode)
        {
            // Matching is exact and case-sensitive, so "success" or an unknown status falls to the
            // default INFO, while "Stopped" and both timeout codes count as ERROR.
            return jobStatusCode switch
            {
                "Running" => PipelineStepLogLevel.INFO,
                "Success" => PipelineStepLogLevel.INFO,
                "Warning" => PipelineStepLogLevel.WARNING,
                "Stopped" => PipelineStepLogLevel.ERROR,
                "Skipped" => PipelineStepLogLevel.SKIPPED,
                "ExecutionTimedOut" => PipelineStepLogLevel.ERROR,
                "ExecutionTimeExceeded" => PipelineStepLogLevel.ERROR,
                "Error" => PipelineStepLogLevel.ERROR,
                _ => PipelineStepLogLevel.INFO,
            };
        }

        private async Task HandlePrintStatementForPipelineStepLog(ConnectionCredentials connectionCredentials,
            PostPipelineStepLogMessageModel model, SqlError error)
        {
            // The original message text is kept and the note is appended after it.
            var modelWithInfo = new PostPipelineStepLogMessageModel(model,
                error.Message + " (Note: PRINT to log a message is deprecated. Please use system.spSEND_Message instead.)");

            await PostPipelineStepLog(
                connectionCredentials,
                modelWithInfo,
                PipelineStepLogLevel.INFO);
        }

        private static PipelineStepLogLevel? GetLogLevelFromSqlError(SqlError error)
        {
            // This maps the SQL severity class to a level: 0 gives PRINT, 1 gives DEBUG, 2 gives
            // INFO and 3 gives WARNING. Every other class gives ERROR; for example, class 10 and
            // class 16 both give ERROR.
            return error.Class switch
            {
                0 => PipelineStepLogLevel.PRINT,
                1 => PipelineStepLogLevel.DEBUG,
                2 => PipelineStepLogLevel.INFO,
                3 => PipelineStepLogLevel.WARNING,
                _ => PipelineStepLogLevel.ERROR,
            };
        }

        private async Task<GetStoredProcedureResult<IReadOnlyCollection<PipelineStepLog>>> GetPipelineStepLogs(ConnectionCredentials connectionCredentials, GetPipelineStepLogsModel model = null)
        {
            // A null model sends empty strings for both IDs and a null StepID.
            var parameters = new
            {
                PipelineID = model?.PipelineID ?? string.Empty,
                ExecutionID = model?.ExecutionID ?? string.Empty,
                StepID = model?.StepID,
            };

            // The returned entries are sorted ascending by LogTime, so reads and exports list them
            // oldest first.
            var result = await _clusterConnector.GetCollection<PipelineStepLog>(connectionCredentials, "system.spGET_PipelineStepLog", parameters)
                .OrderBy(pl => pl.LogTime);

            return result;
        }

        private static IReadOnlyList<IDictionary<string, object>> ConvertLogsForExport(IReadOnlyCollection<PipelineStepLog> logs)
        {
            var exportData = new List<IDictionary<string, object>>();

            foreach (var log in logs)
            {
                // Each log becomes one row of four entries. The Step value joins the ID and name;
                // for example, StepID 3 and StepName Load give "3 (Load)".
                var logExportData = new Dictionary<string, object>
                {
                    ["Step"] = $"{log.StepID} ({log.StepName})",
                    ["LogLevelCODE"] = log.LogLevelCODE,
                    ["LogTime"] = log.LogTime,
                    ["LogMessage"] = log.LogMessage
                };
                exportData.Add(logExportData);
            }

            return exportData;
        }
    }
}
