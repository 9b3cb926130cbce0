namespace RENLAREL.Models.Integration.Pipelines;

/// <summary>
/// Log of a pipeline step: its status row and its log messages (system.spGET_PipelineStepLog).
/// </summary>
public class PipelineStepLog
{
    public string ExecutionID { get; set; }
    public string PipelineID { get; set; }
    public string StepID { get; set; }
    public string StepName { get; set; }
    public string StatusCODE { get; set; }
    public string LogMessage { get; set; }
    public string HandleID { get; set; }
    public string LogLevelCODE { get; set; }
    public DateTime? StartTime { get; set; }
    public DateTime? EndTime { get; set; }
    public DateTime LogTime { get; set; }
    public bool ReplaceMessageBOOL { get; set; }

    /// <summary>
    /// True while the step has not ended.
    /// </summary>
    public bool IsRunning => this.StatusCODE is "Running" or "StopRequested";
}
