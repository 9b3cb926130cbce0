namespace RENLAREL.Models.Integration.Pipelines;

/// <summary>
/// A log message to post for a pipeline step (system.spPOST_PipelineStepLog).
/// </summary>
public class PostPipelineStepLogModel
{
    public string ExecutionID { get; set; }
    public string PipelineID { get; set; }
    public string StepID { get; set; }
    public string StepName { get; set; }
    public string LogMessage { get; set; }
    public PipelineStepLogLevel LogLevelCODE { get; set; }
    public DateTime LogTime { get; set; }
}
