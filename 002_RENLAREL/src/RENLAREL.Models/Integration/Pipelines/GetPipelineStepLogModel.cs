namespace RENLAREL.Models.Integration.Pipelines;

/// <summary>
/// Parameters of system.spGET_PipelineStepLog.
/// </summary>
public class GetPipelineStepLogModel
{
    public string PipelineID { get; set; }
    public string StepID { get; set; }
    public string ExecutionID { get; set; }
}
