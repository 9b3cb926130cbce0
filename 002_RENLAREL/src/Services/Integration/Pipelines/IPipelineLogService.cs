/*
 * Declares the log records of pipeline runs. Reads cover all runs, running ones, one execution, or
 * the steps of an execution. Writes add start, end and skip entries at pipeline and step level.
 * The pipeline start entry takes no execution ID while the end entry does, and step entries take
 * execution, pipeline and step IDs. CheckIfStopRequested asks by execution ID and
 * IsPipelineRunning by pipeline ID.
 */
using RENLAREL.Models;
using RENLAREL.Models.Integration.Pipelines;
using System.Collections.Generic;



namespace RENLAREL.Services.Integration.Pipelines
{
    public interface IPipelineLogService
    {
        /// <summary>
        /// The query model is optional and defaults to null.
        /// </summary>
        Task<IReadOnlyCollection<PipelineLog>> GetAllPipelineLogs(ConnectionCredentials connectionCredentials, GetPipelineLogModel? queryModel = null);

        Task<IReadOnlyCollection<PipelineLog>> GetAllRunningPipelineLogs(ConnectionCredentials connectionCredentials);

        Task<PipelineLog> GetMainPipelineExecutionLog(ConnectionCredentials connectionCredentials, string executionID);

        Task<IReadOnlyCollection<PipelineLog>> GetAllPipelineExecutionStepLogs(ConnectionCredentials connectionCredentials, string executionID, string pipelineID);

        Task<PipelineLog> GetPipelineExecutionStepLog(ConnectionCredentials connectionCredentials, string executionID, string pipelineID, string stepID);

        /// <summary>
        /// The result is a nullable string, so a caller must handle a null message.
        /// </summary>
        Task<string?> GetPipelineExecutionLogMessage(ConnectionCredentials connectionCredentials, string executionID, string pipelineID);

        Task<ExecuteSqlCommandResult> CreatePipelineLogStartEntry(ConnectionCredentials connectionCredentials, string pipelineName, string pipelineId, string startedBy);

        Task<ExecuteSqlCommandResult> CreatePipelineLogEndEntry(ConnectionCredentials connectionCredentials, string executionId, string pipelineName, string pipelineId, string statusCode);

        Task<ExecuteSqlCommandResult> CreatePipelineStepLogStartEntry(ConnectionCredentials connectionCredentials, string executionID, string pipelineID, string stepID);

        Task<ExecuteSqlCommandResult> CreatePipelineStepLogEndEntry(ConnectionCredentials connectionCredentials, string executionID, string pipelineID, string stepID, string statusCode);

        Task<ExecuteSqlCommandResult> CreatePipelineStepLogSkipEntry(ConnectionCredentials connectionCredentials, string executionID, string pipelineID, string stepID);

        Task<bool> CheckIfStopRequested(ConnectionCredentials connectionCredentials, string executionID);

        Task<bool> IsPipelineRunning(ConnectionCredentials connectionCredentials, string pipelineId);

        /// <summary>
        /// Synchronous and credential-free, unlike the other members.
        /// </summary>
        string GetPipelineExecutionServerName();
    }
}
