/*
 * Declares step-level log messages. They can be read through a GetPipelineStepLogsModel query or
 * exported for the same query as a FileContentResult. Posting is overloaded on where the level
 * comes from: a log-level enum, a database status code, a job status code, or a SQL Server info
 * message.
 */
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.Mvc;
using RENLAREL.Models;
using RENLAREL.Models.Integration.Pipelines;


namespace RENLAREL.Services.Integration.Pipelines
{
    public interface IPipelineStepLogService
    {
        Task<GetStoredProcedureResult<IReadOnlyCollection<PipelineStepLog>>> GetPipelineExecutionStepLogs(ConnectionCredentials connectionCredentials, GetPipelineStepLogsModel model);

        Task<FileContentResult> ExportPipelineExecutionStepLogsToExcel(ConnectionCredentials connectionCredentials, GetPipelineStepLogsModel model);

        /// <summary>
        /// The log level defaults to INFO when omitted.
        /// </summary>
        Task<ExecuteSqlCommandResult> PostPipelineStepLog(ConnectionCredentials connectionCredentials, PostPipelineStepLogMessageModel model, PipelineStepLogLevel? logLevel = PipelineStepLogLevel.INFO);

        Task<ExecuteSqlCommandResult> PostPipelineStepLog(ConnectionCredentials connectionCredentials, PostPipelineStepLogMessageModel model, int dbStatusCode);

        Task<ExecuteSqlCommandResult> PostPipelineStepLog(ConnectionCredentials connectionCredentials, PostPipelineStepLogMessageModel model, string jobStatusCode);

        /// <summary>
        /// Returns a plain Task rather than a command result, so callers passing info-message
        /// arguments get no result to inspect.
        /// </summary>
        Task PostPipelineStepLog(ConnectionCredentials connectionCredentials, PostPipelineStepLogMessageModel model, SqlInfoMessageEventArgs e);
    }
}
