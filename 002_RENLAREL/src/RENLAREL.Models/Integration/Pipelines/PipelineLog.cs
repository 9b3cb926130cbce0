namespace RENLAREL.Models.Integration.Pipelines;

/// <summary>
/// Log entry of a pipeline execution or of one of its steps (system.spGET_PipelineLog / spPOST_PipelineLog).
/// </summary>
public class PipelineLog
{
    public string ExecutionID { get; set; }
    public string ExecutionServerName { get; set; }
    public string PipelineID { get; set; }
    public string PipelineName { get; set; }
    public string StepID { get; set; }
    public string StepName { get; set; }
    public string StatusCODE { get; set; }
    public string StartedBy { get; set; }
    public DateTime? StartTime { get; set; }
    public DateTime? EndTime { get; set; }
}
