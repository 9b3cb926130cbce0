namespace RENLAREL.Models.Integration.Pipelines;

/// <summary>
/// Row of the pipeline log table (a pipeline execution or one of its steps).
/// </summary>
public class PipelineLogTableEntryBase
{
    public string ExecutionID { get; set; }
    public string PipelineID { get; set; }
    public string StepID { get; set; }
    public string Name { get; set; }
    public string StatusCODE { get; set; }
    public string LogMessage { get; set; }
    public DateTime? StartTime { get; set; }
    public DateTime? EndTime { get; set; }
}
